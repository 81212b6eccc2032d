using Emulation.Infrastructure;

namespace Emulation.Computers.ZxSpectrum
{
    /// <summary>
    /// Turns the screen memory into 256x192 pixels of 0xRRGGBB, row after row.
    /// </summary>
    public class Display
    {
        IMemory memory;

        public Display(IMemory memory)
        {
            this.memory = memory;
        }

        public int[] GetPixels()
        {
            int[] pixels = new int[256 * 192];

            for (int y = 0; y < 192; y++)
            {
                // lines are stored by thirds, then by pixel row within a character, then by character row
                int line = 0x4000 | (y & 0xC0) << 5 | (y & 7) << 8 | (y & 0x38) << 2;

                for (int column = 0; column < 32; column++)
                {
                    int bits = memory.ReadByte(line + column);
                    int attribute = memory.ReadByte(0x5800 + (y >> 3) * 32 + column);
                    int level = (attribute & 0x40) != 0 ? 0xFF : 0xD7;
                    int ink = Colour(attribute & 7, level);
                    int paper = Colour(attribute >> 3 & 7, level);

                    for (int bit = 0; bit < 8; bit++)
                        pixels[y * 256 + column * 8 + bit] = (bits << bit & 0x80) != 0 ? ink : paper;
                }
            }

            return pixels;
        }

        static int Colour(int colour, int level)
        {
            return ((colour & 2) != 0 ? level << 16 : 0) | ((colour & 4) != 0 ? level << 8 : 0) | ((colour & 1) != 0 ? level : 0);
        }
    }
}
