/*
 * An exception type with no state of its own: each of its three constructors only passes the
 * message and inner exception to Exception.
 */
using System;

namespace ZigbeeLib.Exceptions
{
    /// <summary>
    /// La integracion devolvio una respuesta vacia
    /// </summary>
    [Serializable]
    public class EmptyIntegrationResponseException : Exception
    {
        public EmptyIntegrationResponseException() { }
        public EmptyIntegrationResponseException(string message) : base(message) { }
        public EmptyIntegrationResponseException(string message, Exception inner) : base(message, inner) { }
    }
}
