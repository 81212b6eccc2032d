/*
 * A flat 64 KiB memory whose lowest bytes are filled from the 48K ROM resource at construction.
 * Addresses wrap to 16 bits, and neither write method stores anything below 0x4000, so the ROM
 * stays unchanged.
 */
using Emulation.Infrastructure;

namespace Emulation.Computers.ZxSpectrum
{
    public sealed class Memory48 : IMemory
    {
        int[] content;

        public Memory48()
        {
            content = new int[0x10000];

            // copy ROM to memory
            for (int i = 0; i < Properties.Resources.Spectrum48Rom.Length; i++)
                content[i] = Properties.Resources.Spectrum48Rom[i];
        }

        public int Length
        {
            get { return content.Length; }
        }

        public int ReadByte(int address)
        {
            address &= 0xFFFF;

            return content[address];
        }

        public int ReadWord(int address)
        {
            address &= 0xFFFF;

            // The high byte comes from address+1 wrapped, so a word read at 0xFFFF takes its high
            // byte from 0x0000.
            return content[(address + 1) & 0xFFFF] << 8 | content[address] & 0xFF;
        }

        public void WriteByte(int address, int value)
        {
            address &= 0xFFFF;

            if (address < 0x4000)
                return;

            content[address] = value & 0xFF;
        }

        public void WriteWord(int address, int value)
        {
            address &= 0xFFFF;

            // Each byte is checked separately: at 0x3FFF only the high byte lands at 0x4000, and
            // at 0xFFFF only the low byte is written, with no wrap to 0x0000.
            if (address < 0x3FFF)
                return;

            if (address >= 0x4000)
                content[address] = value & 0xFF;
            if (address < 0xFFFF)
                content[address + 1] = value >> 8 & 0xFF;
        }
    }
}
