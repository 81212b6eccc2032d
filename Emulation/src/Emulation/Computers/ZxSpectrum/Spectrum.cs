/*
 * Base for the Spectrum models. The subclass's Build must leave Ula set, because the constructor
 * then routes the ULA's port reads to the keyboard. Run clears the volatile stopping flag before
 * handing over to the subclass's OnRunStarted, so a Stop from another thread can be seen by the
 * running code.
 */
using Emulation.Cpu.Z80;
using Emulation.Infrastructure;

namespace Emulation.Computers.ZxSpectrum
{
    public abstract class Spectrum : ISpectrum
    {
        Z80 z80;
        Ula ula;
        Keyboard keyboard;
        IMemory memory;
        Display display;
        protected volatile bool stopping;

        protected Spectrum()
        {
            // Build runs before the subclass constructor's body, so there it can rely only on the
            // subclass's field initialisers.
            Build();
            Ula.PortReadHandler = ReadKeyboard;
        }

        public Z80 Z80
        {
            get { return z80; }
            protected set { z80 = value; }
        }

        public Ula Ula
        {
            get { return ula; }
            set { ula = value; }
        }

        public Keyboard Keyboard
        {
            get { return keyboard; }
            set { keyboard = value; }
        }

        public IMemory Memory
        {
            get { return memory; }
            set { memory = value; }
        }

        public Display Display
        {
            get { return display; }
            set { display = value; }
        }

        protected abstract void Build();

        protected abstract void OnRunStarted();

        public void Run()
        {
            stopping = false;
            OnRunStarted();
        }

        public void Stop()
        {
            stopping = true;
        }

        // An even port reads the keyboard rows whose bit in the port's high byte is 0.
        int ReadKeyboard(int port)
        {
            int value = 0xFF;

            if ((port & 1) == 0)
            {
                // Example: port 0xFDFE is even and its high byte 0xFD has only bit 1 clear, so
                // only Matrix[1] is ANDed into 0xFF; every odd port reads 0xFF.
                for (int row = 0; row < 8; row++)
                    if ((port & 0x100 << row) == 0)
                        value &= Keyboard.Matrix[row];
            }

            return value & 0xFF;
        }
    }
}
