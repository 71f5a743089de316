/*
 * Application-specific exception carrying a message and an optional inner exception.
 */
using System;

namespace Digitizer.MapsTool.Logic
{
    class MapsToolException : Exception
    {
        public MapsToolException(string message, Exception innerException = null) : base(message, innerException)
        {

        }
    }
}
