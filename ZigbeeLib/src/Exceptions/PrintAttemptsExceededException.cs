/*
 * Defines an exception for when print attempts exceed their limit, with the standard message,
 * inner-exception and serialization constructors; its code shows no place where it is thrown.
 */
using System;

namespace ZigbeeLib.Exceptions
{
    [Serializable]
    public class PrintAttemptsExceededException : Exception
    {
        public PrintAttemptsExceededException() { }
        public PrintAttemptsExceededException(string message) : base(message) { }
        public PrintAttemptsExceededException(string message, Exception inner) : base(message, inner) { }
        protected PrintAttemptsExceededException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) { }
    }
}
