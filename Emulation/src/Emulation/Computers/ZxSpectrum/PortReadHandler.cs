/*
 * Declares a callback type that takes a port number and returns an int read from it.
 */
namespace Emulation.Computers.ZxSpectrum
{
    public delegate int PortReadHandler(int port);
}
