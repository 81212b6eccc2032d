namespace Emulation.Infrastructure
{
    public interface IMemory
    {
        int Length
        {
            get;
        }

        int ReadByte(int address);

        int ReadWord(int address);

        void WriteByte(int address, int value);

        void WriteWord(int address, int value);
    }
}
