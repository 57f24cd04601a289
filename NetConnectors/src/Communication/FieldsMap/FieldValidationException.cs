/*
 * Exception type that carries only a message, passed to the base.
 */
using System;

namespace NetConnectors.Communication.FieldsMap
{
    public class FieldValidationException : Exception
    {
        public FieldValidationException(string message) : base(message)
        {
        }
    }
}
