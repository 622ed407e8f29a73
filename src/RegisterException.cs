/*
 * Marks COM registration failures so callers catch them apart from others.
 */
using System;

namespace CheckDebugger
{
    class RegisterException : Exception
    {
        public RegisterException(string message) : base(message)
        {
        }
    }
}
