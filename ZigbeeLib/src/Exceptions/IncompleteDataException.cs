using System;

namespace ZigbeeLib.Exceptions
{
    /// <summary>
    /// La respuesta de la integracion esta incompleta
    /// </summary>
    [Serializable]
    public class IncompleteDataException : Exception
    {
        /// <summary>
        /// Usual constructor set; the two-argument form wraps the exception that caused it.
        /// </summary>
        public IncompleteDataException() { }
        public IncompleteDataException(string message) : base(message) { }
        public IncompleteDataException(string message, Exception inner) : base(message, inner) { }
    }
}
