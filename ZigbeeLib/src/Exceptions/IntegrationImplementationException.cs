using System;

namespace ZigbeeLib.Exceptions
{
    /// <summary>
    /// La integracion no implementa el paquete o la peticion
    /// </summary>
    [Serializable]
    public class IntegrationImplementationException : Exception
    {
        /// <summary>
        /// Same constructor set as the others; inner carries the underlying exception when there is
        /// one.
        /// </summary>
        public IntegrationImplementationException() { }
        public IntegrationImplementationException(string message) : base(message) { }
        public IntegrationImplementationException(string message, Exception inner) : base(message, inner) { }
    }
}
