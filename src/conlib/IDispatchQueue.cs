/*
 * Declares a queue that takes posted actions and can be stopped.
 */
using System;

namespace conlib
{
    public interface IDispatchQueue
    {
        void Post(Action h);
        void Stop();
    }
}
