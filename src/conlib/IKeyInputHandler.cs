/*
 * Declares a handler that receives console keys and returns a boolean for each.
 */
using System;

namespace conlib
{
    public interface IKeyInputHandler
    {
        bool OnKey(ConsoleKeyInfo key);
    }
}
