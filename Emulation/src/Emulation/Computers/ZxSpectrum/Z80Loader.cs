/*
 * Builds a Spectrum48 from a .z80 snapshot. The whole stream is first copied into a byte array,
 * and the registers are set from the 30-byte header. A nonzero PC at offset 6 selects the version
 * 1 layout; zero means an extended header follows with the real PC and a list of 16 KiB page
 * blocks. Unpack fills memory through IMemory.WriteByte, PC is set last, and bad input raises
 * LoaderException.
 */
using System.IO;

using Emulation.Cpu.Z80;
using Emulation.Infrastructure;

namespace Emulation.Computers.ZxSpectrum
{
    /// <summary>
    /// Reads a .z80 snapshot of a 48K Spectrum: version 1, 2 or 3, compressed or not.
    /// </summary>
    public class Z80Loader
    {
        public ISpectrum Load(Stream stream)
        {
            byte[] data;
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                data = buffer.ToArray();
            }

            // 35 bytes cover the version 1 header plus the extended header's length word, PC and
            // hardware byte, which the else branch reads unconditionally.
            if (data.Length < 35)
                throw new LoaderException("The snapshot is too short");

            var spectrum = new Spectrum48();
            Z80 z80 = spectrum.Z80;
            // A flags byte of 0xFF is read as 1; its bit 0 becomes bit 7 of R, and bit 5 marks
            // version 1 compression.
            int flags = data[12] == 0xFF ? 1 : data[12];
            int pc = Word(data, 6);

            // AF and AF' are stored with A before F, high byte first, unlike the other pairs,
            // which Word reads little-endian.
            z80.SetRegister(Z80Registers.AF, data[0] << 8 | data[1]);
            z80.SetRegister(Z80Registers.BC, Word(data, 2));
            z80.SetRegister(Z80Registers.HL, Word(data, 4));
            z80.SetRegister(Z80Registers.SP, Word(data, 8));
            z80.SetRegister(Z80Registers.I, data[10]);
            z80.SetRegister(Z80Registers.R, data[11] & 0x7F | (flags & 1) << 7);
            z80.SetRegister(Z80Registers.DE, Word(data, 13));
            z80.SetRegister(Z80Registers.BC_, Word(data, 15));
            z80.SetRegister(Z80Registers.DE_, Word(data, 17));
            z80.SetRegister(Z80Registers.HL_, Word(data, 19));
            z80.SetRegister(Z80Registers.AF_, data[21] << 8 | data[22]);
            z80.SetRegister(Z80Registers.IY, Word(data, 23));
            z80.SetRegister(Z80Registers.IX, Word(data, 25));
            z80.SetRegister(Z80Registers.IFF1, data[27]);
            z80.SetRegister(Z80Registers.IFF2, data[28]);
            z80.SetRegister(Z80Registers.IM, data[29] & 3);

            if (pc != 0)
            {
                // version 1: 48K of memory from 0x4000, compressed when bit 5 of byte 12 is set
                Unpack(data, 30, data.Length - 30, (flags & 0x20) != 0, spectrum.Memory, 0x4000, 0xC000);
            }
            else
            {
                int hardware = data[34];
                pc = Word(data, 32);

                // Hardware 0 and 1 pass, 3 passes only when the extended header is longer than 23
                // bytes, and anything else throws.
                if (hardware > 1 && !(Word(data, 30) > 23 && hardware == 3))
                    throw new LoaderException("Only 48K snapshots are supported");

                // 16 KiB pages: length (0xFFFF: not compressed), number, data; 8, 4 and 5 are the 48K's
                for (int position = 32 + Word(data, 30); position + 3 <= data.Length; )
                {
                    int length = Word(data, position), page = data[position + 2];
                    // Pages other than 8, 4 and 5 get address -1 and are skipped, though position
                    // still moves past their data.
                    int address = page == 8 ? 0x4000 : page == 4 ? 0x8000 : page == 5 ? 0xC000 : -1;
                    position += 3;
                    if (address >= 0)
                        Unpack(data, position, length == 0xFFFF ? 0x4000 : length, length != 0xFFFF, spectrum.Memory, address, 0x4000);
                    // Example: a block header FF FF 08 is followed by 16384 raw bytes that go to
                    // 0x4000.
                    position += length == 0xFFFF ? 0x4000 : length;
                }
            }

            z80.SetRegister(Z80Registers.PC, pc);
            return spectrum;
        }

        static int Word(byte[] data, int offset)
        {
            return data[offset] | data[offset + 1] << 8;
        }

        // Expands the run-length code of .z80 files: ED ED count value repeats value count times.
        static void Unpack(byte[] data, int offset, int length, bool compressed, IMemory memory, int address, int count)
        {
            // end is clamped to the array, so a truncated block writes only what is there, and
            // count caps the bytes written to the target area.
            int end = System.Math.Min(offset + length, data.Length), written = 0;

            while (offset < end && written < count)
            {
                // A run is taken only when all four of its bytes lie before end. ED ED 05 00
                // writes five zeros, while a count byte of 0 writes nothing but still consumes
                // four bytes.
                if (compressed && offset + 3 < end && data[offset] == 0xED && data[offset + 1] == 0xED)
                {
                    for (int i = 0; i < data[offset + 2] && written < count; i++)
                        memory.WriteByte(address + written++, data[offset + 3]);
                    offset += 4;
                }
                else
                    memory.WriteByte(address + written++, data[offset++]);
            }
        }
    }
}
