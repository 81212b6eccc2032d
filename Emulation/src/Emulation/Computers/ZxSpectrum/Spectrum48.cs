/*
 * Builds a Spectrum48 machine by wiring keyboard, memory, ULA, CPU and display together, then runs
 * the CPU in fixed T-count slices with a maskable interrupt after each.
 */
using System;

using Emulation.Cpu.Z80;

namespace Emulation.Computers.ZxSpectrum
{
    public class Spectrum48 : Spectrum
    {
        public Memory48 Memory
        {
            get
            {
                return base.Memory as Memory48;
            }
            set
            {
                base.Memory = value;
            }
        }

        protected override void Build()
        {
            Keyboard = new Keyboard();
            Memory = new Memory48();
            Ula = new Ula48();
            Z80 = new Z80();
            // Display is created after Memory is assigned because it takes the memory object when
            // constructed.
            Display = new Display(Memory);

            Ula.Memory = Memory;
            Ula.Z80 = Z80;

            Z80.Memory = Memory;
            Z80.IO = Ula;
        }

        protected override void OnRunStarted()
        {
            while (!stopping)
            {
                // Steps until T passes 69888; subtracting rather than zeroing keeps the overshoot,
                // so a T of 69893 starts the next slice at 5.
                while (Z80.GetRegister(Z80Registers.T) <= 69888)
                    Z80.Step();

                Z80.SetRegister(Z80Registers.T, Z80.GetRegister(Z80Registers.T) - 69888);
                Z80.MaskableInterrupt();

                // A fixed 20 ms pause per slice, however long the stepping took.
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
