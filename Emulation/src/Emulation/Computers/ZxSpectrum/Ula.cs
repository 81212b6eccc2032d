/*
 * Acts as the Z80's port device for the Spectrum. Every IN is passed to PortReadHandler, which
 * must be set before the first read, and every OUT is ignored.
 */
using Emulation.Cpu.Z80;
using Emulation.Infrastructure;

namespace Emulation.Computers.ZxSpectrum
{
    /// <summary>
    /// The Spectrum's ports: reads are answered by PortReadHandler; sound and border are not emulated.
    /// </summary>
    public abstract class Ula : IPorts
    {
        IMemory memory;
        Z80 z80;
        PortReadHandler portReadHandler;

        public IMemory Memory
        {
            get { return memory; }
            set { memory = value; }
        }

        public Z80 Z80
        {
            get { return z80; }
            set { z80 = value; }
        }

        public PortReadHandler PortReadHandler
        {
            get { return portReadHandler; }
            set { portReadHandler = value; }
        }

        public int ReadPort(int port)
        {
            return portReadHandler(port);
        }

        public void WritePort(int port, int value)
        {
        }
    }
}
