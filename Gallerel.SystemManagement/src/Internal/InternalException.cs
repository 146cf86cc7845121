/*
 * An Exception that carries only a message, with no inner exception.
 */
using System;

namespace Gallerel.SystemManagement.Internal
{
    public class InternalException : Exception
    {
        public InternalException(string message) : base(message)
        {
        }
    }
}
