using System;
using System.Runtime.Serialization;

namespace ZigbeeLib.Exceptions
{
    /// <summary>
    /// Se alcanzo el límite permitido de intentos
    /// </summary>
    [Serializable()]
    public class TransmitAttemptsExceededException : Exception
    {
        /// <summary>
        /// Instancia la excepcion.
        /// </summary>
        public TransmitAttemptsExceededException() { }

        /// <summary>
        /// Stores the message as given in Exception.Message. Without one, the default Exception
        /// text is shown.
        /// </summary>
        public TransmitAttemptsExceededException(string message) : base(message) { }

        /// <summary>
        /// Keeps the causing exception as InnerException, with its own stack trace.
        /// </summary>
        public TransmitAttemptsExceededException(string message, Exception inner) : base(message, inner) { }

        protected TransmitAttemptsExceededException(
            SerializationInfo info,
            StreamingContext context) { }
    }

}
