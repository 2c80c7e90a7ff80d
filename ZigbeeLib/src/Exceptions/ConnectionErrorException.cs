using System;

namespace ZigbeeLib.Exceptions
{
    /// <summary>
    /// No se pudo conectar con el servidor de una integracion
    /// </summary>
    [Serializable]
    public class ConnectionErrorException : Exception
    {
        /// <summary>
        /// The usual three constructors; the last keeps the underlying error as InnerException.
        /// </summary>
        public ConnectionErrorException() { }
        public ConnectionErrorException(string message) : base(message) { }
        public ConnectionErrorException(string message, Exception inner) : base(message, inner) { }
    }
}
