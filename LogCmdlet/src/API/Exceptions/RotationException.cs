/*
 * An exception type that carries only a message and no extra data.
 */
using System;
namespace LogCmdlet.API.Exceptions
{
    public class RotationException : Exception
    {
        public RotationException(string message) : base(message)
        {
        }
    }
}
