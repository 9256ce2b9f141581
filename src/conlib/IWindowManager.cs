/*
 * Declares a window manager that takes posted actions and window invalidations.
 */
using System;

namespace conlib
{
    public interface IWindowManager
    {
        void Post(Action h);
        void InvalidateWindow(Window invWnd);
    }
}
