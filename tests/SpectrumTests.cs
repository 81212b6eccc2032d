using System.Diagnostics;
using System.Linq;
using System.Threading;

using Emulation.Computers.ZxSpectrum;
using Xunit;

namespace Tests
{
    public class SpectrumTests
    {
        static bool WaitFor(System.Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 30000)
                Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void RunBootsTheRomAndTakesKeysUntilStopped()
        {
            var spectrum = new Spectrum48();
            var thread = new Thread(spectrum.Run) { IsBackground = true };
            thread.Start();

            // FRAMES counts the ROM's interrupts; LAST_K holds the last key it read
            Assert.True(WaitFor(() => spectrum.Memory.ReadWord(23672) > 150));
            spectrum.Keyboard.OnKeyDown(65);
            Assert.Equal(0xFE, spectrum.Ula.ReadPort(0xFDFE));
            Assert.True(WaitFor(() => spectrum.Memory.ReadByte(23560) == 97));
            spectrum.Keyboard.OnKeyUp(65);
            Assert.Equal(0xFF, spectrum.Ula.ReadPort(0xFDFE));
            spectrum.Stop();
            Assert.True(thread.Join(5000));

            // the start-up line at the bottom of the screen
            int[] pixels = spectrum.Display.GetPixels();
            Assert.True(pixels.Skip(176 * 256).Distinct().Count() > 1);
        }

        [Fact]
        public void AFrameLasts69888TStates()
        {
            // IN A,(0) stops the machine in its first frame, which NOPs fill
            var spectrum = new Spectrum48();
            spectrum.Memory.WriteByte(0x8000, 0xDB);
            spectrum.Z80.SetRegister(Emulation.Cpu.Z80.Z80Registers.PC, 0x8000);
            spectrum.Ula.PortReadHandler = port => { spectrum.Stop(); return 0xFF; };

            spectrum.Run();

            Assert.Equal(1 + (69888 - 11 + 4) / 4, spectrum.Z80.FetchCounter);
        }

        [Fact]
        public void DisplayDecodesInterleavedLinesAndAttributes()
        {
            var spectrum = new Spectrum48();
            // line 9: second character row, its pixel row 1
            spectrum.Memory.WriteByte(0x4120, 0x80);
            // BRIGHT, PAPER blue, INK red; then PAPER white, INK black
            spectrum.Memory.WriteByte(0x5820, 0x4A);
            spectrum.Memory.WriteByte(0x5821, 0x38);

            int[] pixels = spectrum.Display.GetPixels();

            Assert.Equal(0xFF0000, pixels[9 * 256]);
            Assert.Equal(0x0000FF, pixels[9 * 256 + 1]);
            Assert.Equal(0xD7D7D7, pixels[9 * 256 + 8]);
            Assert.Equal(0x0000FF, pixels[8 * 256]);
        }
    }
}
