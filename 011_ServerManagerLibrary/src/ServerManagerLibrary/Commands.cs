using System;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Hooks a user interface sets at start so that library code can show messages in it. Each
    /// takes an object (an Exception or a message string); until a program sets one, calling it
    /// does nothing.
    /// </summary>
    public static class Commands
    {
        public static Action<object> DisplayException = value => { };

        public static Action<object> DisplayInformation = value => { };
    }
}
