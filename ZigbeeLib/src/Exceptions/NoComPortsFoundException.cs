using System;
using System.Runtime.Serialization;

namespace ZigbeeLib.Exceptions
{
    /// <summary>
    /// No existe un puerto serial COM en el sistema
    /// </summary>
    [Serializable()]
    public class NoComPortsFoundException : Exception
    {
        /// <summary>
        /// Instancia la excepcion.
        /// </summary>
        public NoComPortsFoundException() { }

        /// <summary>
        /// Stores a caller-chosen text as Message. The parameterless constructor keeps the default
        /// text that Exception supplies.
        /// </summary>
        public NoComPortsFoundException(string message) : base(message) { }

        /// <summary>
        /// Keeps the causing exception as InnerException.
        /// </summary>
        public NoComPortsFoundException(string message, Exception inner) : base(message, inner) { }

        protected NoComPortsFoundException(
          SerializationInfo info,
          StreamingContext context) { }
    }


}
