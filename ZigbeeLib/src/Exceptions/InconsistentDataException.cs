using System;

namespace ZigbeeLib.Exceptions
{
    /// <summary>
    /// Los datos recibidos o enviados a una integracion son inconsistentes
    /// </summary>
    [Serializable]
    public class InconsistentDataException : Exception
    {
        /// <summary>
        /// Standard three constructors; passing inner preserves the original exception for logging.
        /// </summary>
        public InconsistentDataException() { }
        public InconsistentDataException(string message) : base(message) { }
        public InconsistentDataException(string message, Exception inner) : base(message, inner) { }
    }
}
