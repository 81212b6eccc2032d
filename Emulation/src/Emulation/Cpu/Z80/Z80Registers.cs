namespace Emulation.Cpu.Z80
{
    public enum Z80Registers
    {
        AF, BC, DE, HL, AF_, BC_, DE_, HL_, IX, IY, SP, PC, I, R, IM, IFF1, IFF2, T
    }
}
