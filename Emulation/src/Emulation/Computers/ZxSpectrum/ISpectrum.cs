/*
 * Members a Spectrum machine exposes: its CPU, a replaceable ULA and keyboard, and a Run method.
 */
using Emulation.Cpu.Z80;

namespace Emulation.Computers.ZxSpectrum
{
    public interface ISpectrum
    {
        Z80 Z80
        {
            get;
        }

        Ula Ula
        {
            get;
            set;
        }

        Keyboard Keyboard
        {
            get;
            set;
        }

        void Run();
    }
}
