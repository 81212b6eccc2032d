/*
 * An ApplicationException subclass whose two constructors just pass a message, and optionally a
 * causing exception, to the base class.
 */
using System;

namespace Emulation.Computers.ZxSpectrum
{
    public class LoaderException : ApplicationException
    {
        public LoaderException(String message)
            : base(message)
        {
        }

        public LoaderException(String message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
