using Emulation.Computers.ZxSpectrum;
using Emulation.Cpu.Z80;
using Xunit;

namespace Tests
{
    public class Z80Tests
    {
        readonly Spectrum48 spectrum = new Spectrum48();

        Z80 Load(params int[] program)
        {
            for (int i = 0; i < program.Length; i++)
                spectrum.Memory.WriteByte(0x8000 + i, program[i]);
            spectrum.Z80.SetRegister(Z80Registers.PC, 0x8000);
            return spectrum.Z80;
        }

        static int Run(Z80 z80, int instructions, Z80Registers register)
        {
            for (int i = 0; i < instructions; i++)
                z80.Step();
            return z80.GetRegister(register);
        }

        [Fact]
        public void ArithmeticSetsFlagsAndDaaCorrectsToBcd()
        {
            // LD A,15h; ADD A,27h; DAA | LD A,80h; SUB 1 | LD A,99h; ADD A,1; DAA
            Z80 z80 = Load(0x3E, 0x15, 0xC6, 0x27, 0x27, 0x3E, 0x80, 0xD6, 0x01, 0x3E, 0x99, 0xC6, 0x01, 0x27);

            Assert.Equal(0x4214, Run(z80, 3, Z80Registers.AF) & 0xFFD7);      // H, P
            Assert.Equal(0x7F16, Run(z80, 2, Z80Registers.AF) & 0xFFD7);      // H, V, N
            Assert.Equal(0x0055, Run(z80, 3, Z80Registers.AF) & 0xFFD7);      // Z, H, P, C
        }

        [Fact]
        public void LdirMovesABlockInTwentyOneTStatesAByte()
        {
            // LD HL,9000h; LD DE,9100h; LD BC,5; LDIR
            Z80 z80 = Load(0x21, 0x00, 0x90, 0x11, 0x00, 0x91, 0x01, 0x05, 0x00, 0xED, 0xB0);
            for (int i = 0; i < 5; i++)
                spectrum.Memory.WriteByte(0x9000 + i, i + 1);
            int t = Run(z80, 3, Z80Registers.T);
            z80.FetchCounter = 0;

            Assert.Equal(4 * 21 + 16, Run(z80, 5, Z80Registers.T) - t);
            Assert.Equal(10, z80.FetchCounter);
            Assert.Equal(0x800B, z80.GetRegister(Z80Registers.PC));
            Assert.Equal(0, z80.GetRegister(Z80Registers.BC));
            for (int i = 0; i < 5; i++)
                Assert.Equal(i + 1, spectrum.Memory.ReadByte(0x9100 + i));
        }

        [Fact]
        public void IndexedInstructionsReachIxAndIyWithDisplacements()
        {
            // LD IX,9000h; LD (IX+5),42h; LD IY,9010h; LD A,(IY-0Bh); INC (IX+5); SET 2,(IX+5); LD IXL,A
            Z80 z80 = Load(0xDD, 0x21, 0x00, 0x90, 0xDD, 0x36, 0x05, 0x42, 0xFD, 0x21, 0x10, 0x90, 0xFD, 0x7E, 0xF5,
                0xDD, 0x34, 0x05, 0xDD, 0xCB, 0x05, 0xD6, 0xDD, 0x6F);

            Assert.Equal(14 + 19 + 14 + 19 + 23 + 23 + 8, Run(z80, 7, Z80Registers.T));
            Assert.Equal(0x42, z80.GetRegister(Z80Registers.AF) >> 8);
            Assert.Equal(0x47, spectrum.Memory.ReadByte(0x9005));
            Assert.Equal(0x9042, z80.GetRegister(Z80Registers.IX));
            Assert.Equal(14, z80.FetchCounter);
        }

        [Fact]
        public void InterruptsEndHaltAndFollowTheInterruptMode()
        {
            // IM 2; EI; HALT
            Z80 z80 = Load(0xED, 0x5E, 0xFB, 0x76);
            z80.SetRegister(Z80Registers.SP, 0xFF00);
            z80.SetRegister(Z80Registers.I, 0x90);
            z80.SetRegister(Z80Registers.R, 0x80);
            spectrum.Memory.WriteWord(0x90FF, 0x1234);

            Assert.Equal(0x8003, Run(z80, 4, Z80Registers.PC));
            Assert.Equal(8 + 4 + 4 + 4, z80.GetRegister(Z80Registers.T));
            Assert.Equal(5, z80.FetchCounter);

            z80.MaskableInterrupt();
            Assert.Equal(0x1234, z80.GetRegister(Z80Registers.PC));
            Assert.Equal(0x8004, spectrum.Memory.ReadWord(0xFEFE));
            Assert.Equal(20 + 19, z80.GetRegister(Z80Registers.T));
            Assert.Equal(0x86, z80.GetRegister(Z80Registers.R));
            Assert.Equal(5, z80.FetchCounter);

            z80.MaskableInterrupt();
            Assert.Equal(0x1234, z80.GetRegister(Z80Registers.PC));

            z80.SetRegister(Z80Registers.IM, 1);
            z80.SetRegister(Z80Registers.IFF1, 1);
            z80.MaskableInterrupt();
            Assert.Equal(0x38, z80.GetRegister(Z80Registers.PC));
            Assert.Equal(20 + 19 + 13, z80.GetRegister(Z80Registers.T));
        }
    }
}
