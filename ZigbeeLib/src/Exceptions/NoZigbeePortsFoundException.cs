using System;
using System.Runtime.Serialization;

namespace ZigbeeLib.Exceptions
{
    /// <summary>
    /// No existen puertos de zigbee de ninguna clase.
    /// </summary>
    [Serializable()]
    public class NoZigbeePortsFoundException : Exception
    {
        /// <summary>
        /// Instancia la excepcion.
        /// </summary>
        public NoZigbeePortsFoundException() { }

        /// <summary>
        /// Passes the message through to Exception.Message unchanged.
        /// </summary>
        public NoZigbeePortsFoundException(string message) : base(message) { }

        /// <summary>
        /// Use this when another exception caused the failure. It stays reachable through
        /// InnerException.
        /// </summary>
        public NoZigbeePortsFoundException(string message, Exception inner) : base(message, inner) { }

        protected NoZigbeePortsFoundException(
            SerializationInfo info,
            StreamingContext context) { }
    }
}
