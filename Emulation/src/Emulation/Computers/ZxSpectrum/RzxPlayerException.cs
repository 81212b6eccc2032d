/*
 * Signals a failure as an ApplicationException carrying a message, optionally wrapping the
 * exception that caused it.
 */
using System;


namespace Emulation.Computers.ZxSpectrum
{
    public class RzxPlayerException : ApplicationException
    {
        public RzxPlayerException(string message) : base(message)
        { }

        public RzxPlayerException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
