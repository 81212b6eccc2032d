namespace Emulation.Infrastructure
{
    /// <summary>
    /// Input and output ports, addressed with the full 16 bits the Z80 puts on the address bus.
    /// </summary>
    public interface IPorts
    {
        int ReadPort(int port);

        void WritePort(int port, int value);
    }
}
