/*
 * Declares a custom exception type whose three constructors pass any message and inner exception
 * unchanged to Exception.
 */
using System;

namespace IxneFenLib
{
    public class NoUserSessionException : Exception
    {
        public NoUserSessionException() { }
        public NoUserSessionException(String message) : base(message) { }
        public NoUserSessionException(String message, Exception inner) : base(message, inner) { }
    };
}
