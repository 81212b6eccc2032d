/*
 * Executes Z80 code one instruction per Step against an IMemory and an IPorts, and both must be
 * set first. Step fetches the opcode and handles a DD or FD prefix by setting index, so that H, L
 * and HL refer to IX or IY. It then passes CB and ED opcodes to their own decoders and the rest to
 * Execute, which splits the opcode into x, y, z and p fields. Flags are built from the szp table,
 * and t and fetchCounter grow as instructions run. MaskableInterrupt pushes PC and jumps according
 * to the interrupt mode.
 */
using Emulation.Infrastructure;

namespace Emulation.Cpu.Z80
{
    /// <summary>
    /// The Zilog Z80, undocumented instructions included. T counts the documented, uncontended
    /// T-states; FetchCounter counts the opcode fetches (M1 cycles) as RZX recordings do.
    /// </summary>
    public class Z80
    {
        /// <summary>
        /// Bit positions in F; bits 5 and 3 (0x28) are also set by many instructions, mostly as
        /// copies of result bits.
        /// </summary>
        const int FlagC = 0x01, FlagN = 0x02, FlagPV = 0x04, FlagH = 0x10, FlagZ = 0x40, FlagS = 0x80;

        // indexes of reg, then IXH IXL IYH IYL; F takes the place of (HL), which the opcodes number 6
        const int B = 0, C = 1, D = 2, E = 3, H = 4, L = 5, F = 6, A = 7;

        // flag masks of the conditions NZ/Z, NC/C, PO/PE, P/M
        static readonly int[] conditionFlags = { FlagZ, FlagC, FlagPV, FlagS };
        // the high register of AF, BC, DE, HL (the low one follows it), IX and IY
        static readonly int[] pairs = { A, B, D, H, A, B, D, H, 8, 10 };
        // S, Z, bits 5 and 3, and parity of each byte
        static readonly int[] szp = new int[256];

        IMemory memory;
        IPorts io;
        int[] reg = new int[12];
        /// <summary>
        /// Only indexes 0 to 7 of alternate are exchanged with reg, by EX AF,AF' and EXX through
        /// Swap.
        /// </summary>
        int[] alternate = new int[12];
        /// <summary>
        /// t only grows, by the T-states of each instruction and accepted interrupt; the T register
        /// reads and overwrites it.
        /// </summary>
        int sp, pc, i, r, im, t;
        /// <summary>
        /// halted is set by HALT, which leaves pc on the HALT opcode, and is cleared by an accepted
        /// interrupt or by setting PC.
        /// </summary>
        bool iff1, iff2, halted;
        int fetchCounter;
        // what H and L are moved by in reg in this instruction: 0 for HL, 4 for IX, 6 for IY
        int index;

        /// <summary>
        /// Fills szp. Folding each byte onto itself with XOR leaves the XOR of all eight bits in
        /// bit 0, and even parity sets PV. Example: 0x03 folds to 3, 3 and then 2, so bit 0 is
        /// clear and PV is set. 0x00 gives FlagZ|FlagPV, and 0x80 gives only FlagS.
        /// </summary>
        static Z80()
        {
            for (int v = 0; v < 256; v++)
            {
                int parity = v ^ v >> 4;
                parity ^= parity >> 2;
                parity ^= parity >> 1;
                szp[v] = v & 0xA8 | (v == 0 ? FlagZ : 0) | ((parity & 1) == 0 ? FlagPV : 0);
            }
        }

        public IMemory Memory
        {
            get { return memory; }
            set { memory = value; }
        }

        public IPorts IO
        {
            get { return io; }
            set { io = value; }
        }

        public int FetchCounter
        {
            get { return fetchCounter; }
            set { fetchCounter = value; }
        }

        public int GetRegister(Z80Registers register)
        {
            int n = (int)register;
            // Register values below 4 or above 7 use the main bank and 4 to 7 the alternate one.
            // Values the switch does not handle index pairs, so they must be 0 to 9. Example:
            // pairs[0] is A and A^1 is F, so AF reads as A<<8|F.
            int[] bank = n < 4 || n > 7 ? reg : alternate;

            switch (register)
            {
                case Z80Registers.SP: return sp;
                case Z80Registers.PC: return pc;
                case Z80Registers.I: return i;
                case Z80Registers.R: return r;
                case Z80Registers.IM: return im;
                case Z80Registers.IFF1: return iff1 ? 1 : 0;
                case Z80Registers.IFF2: return iff2 ? 1 : 0;
                case Z80Registers.T: return t;
                default: return bank[pairs[n]] << 8 | bank[pairs[n] ^ 1];
            }
        }

        public void SetRegister(Z80Registers register, int value)
        {
            int n = (int)register;
            int[] bank = n < 4 || n > 7 ? reg : alternate;

            switch (register)
            {
                case Z80Registers.SP: sp = value & 0xFFFF; break;
                // Setting PC ends a HALT, so a loaded or restored state resumes running.
                case Z80Registers.PC: pc = value & 0xFFFF; halted = false; break;
                case Z80Registers.I: i = value & 0xFF; break;
                case Z80Registers.R: r = value & 0xFF; break;
                // im is stored as given; MaskableInterrupt treats 2 as IM 2 and every other value
                // as a jump to 0x38.
                case Z80Registers.IM: im = value; break;
                case Z80Registers.IFF1: iff1 = value != 0; break;
                case Z80Registers.IFF2: iff2 = value != 0; break;
                case Z80Registers.T: t = value; break;
                default:
                    bank[pairs[n]] = value >> 8 & 0xFF;
                    bank[pairs[n] ^ 1] = value & 0xFF;
                    break;
            }
        }

        /// <summary>
        /// Accepts an interrupt when IFF1 is set: the data bus reads 0xFF, so IM 0 runs RST 38h.
        /// </summary>
        public void MaskableInterrupt()
        {
            // With IFF1 clear the request is dropped at no cost.
            if (!iff1)
                return;

            // A halted CPU keeps pc on its HALT opcode, so pc is first moved past it; otherwise
            // the pushed return address would lead back to the HALT.
            if (halted)
            {
                halted = false;
                pc = (pc + 1) & 0xFFFF;
            }

            iff1 = iff2 = false;
            // R's low 7 bits count up, wrapping from 0x7F to 0 while bit 7 stays, as in Fetch.
            r = r & 0x80 | (r + 1) & 0x7F;
            Push(pc);

            if (im == 2)
            {
                // The vector is the word at I*256+0xFF; for example, I=0x3B reads bytes 0x3BFF and
                // 0x3C00.
                pc = memory.ReadWord(i << 8 | 0xFF);
                t += 19;
            }
            else
            {
                // IM 0 and IM 1 both land at 0x38 and cost 13 T-states, against 19 for IM 2.
                pc = 0x38;
                t += 13;
            }
        }

        /// <summary>
        /// Runs one whole instruction; a halted CPU fetches once and stays on the HALT.
        /// </summary>
        public void Step()
        {
            index = 0;
            // Every Step starts with one fetch and 4 T-states, and a DD or FD prefix adds a second
            // of each.
            int op = Fetch();
            t += 4;

            if (halted)
            {
                // The HALT opcode was fetched again, counting a fetch, 4 T-states and one R step,
                // and pc goes back onto it. Each Step repeats this until an interrupt arrives.
                pc = (pc - 1) & 0xFFFF;
                return;
            }

            if (op == 0xDD || op == 0xFD)
            {
                // The byte after the prefix is peeked without moving pc. If it is DD, FD or ED,
                // the prefix alone costs 4 T-states and one fetch, and the next Step decodes what
                // follows. As a result ExecuteED always runs with index 0.
                int next = memory.ReadByte(pc);
                // a prefix followed by another prefix is an instruction of its own
                if (next == 0xDD || next == 0xFD || next == 0xED)
                    return;

                // index 4 maps H and L to reg 8 and 9 (IXH, IXL), and index 6 maps them to reg 10
                // and 11 (IYH, IYL).
                index = op == 0xDD ? 4 : 6;
                op = Fetch();
                t += 4;
            }

            if (op == 0xCB)
                ExecuteCB();
            else if (op == 0xED)
                ExecuteED(Fetch());
            else
                Execute(op);
        }

        void Execute(int op)
        {
            // The opcode is split as xx yyy zzz: y is bits 5 to 3, z is bits 2 to 0, and p is the
            // pair number in bits 5 and 4. Example: 0x21 gives y=4, z=1, p=2, which is LD HL,nn.
            int y = op >> 3 & 7, z = op & 7, p = y >> 1, address, value;

            if (op == 0x76)
            {
                halted = true;
                // pc goes back onto the HALT so that Step keeps refetching it.
                pc = (pc - 1) & 0xFFFF;
                return;
            }

            // Masking with 0xC7 keeps x and z. The 0x00 to 0x07 cases cover opcodes below 0x40,
            // and 0xC0 to 0xC7 cover those from 0xC0. Opcodes 0x40 to 0xBF, the LD r,r' and ALU
            // groups, fall to default.
            switch (op & 0xC7)
            {
                // y selects 0 NOP, 1 EX AF,AF', 2 DJNZ, 3 JR, and 4 to 7 JR NZ, Z, NC, C.
                case 0x00:
                    if (y == 1)
                        Swap(A, F);
                    if (y < 2)
                        break;
                    // The displacement is signed and added to pc after the operand. JR costs
                    // 4+3+5=12 T-states, or 7 when not taken, and DJNZ costs one more in each
                    // case.
                    value = (sbyte)ReadNext();
                    t += 3;
                    bool jump = y == 3 || y >= 4 && Condition(y - 4);
                    if (y == 2)
                    {
                        reg[B] = (reg[B] - 1) & 0xFF;
                        jump = reg[B] != 0;
                        t++;
                    }
                    if (jump)
                    {
                        pc = (pc + value) & 0xFFFF;
                        t += 5;
                    }
                    break;
                case 0x01:
                    if ((y & 1) == 0)
                    {
                        // LD rr,nn costs 10 T-states; after a prefix, p=2 loads IX or IY.
                        SetPair(p, ReadNextWord());
                        t += 6;
                        break;
                    }
                    // ADD HL,rr keeps S, Z and PV. Carry is bit 16 of the sum, H is the carry out
                    // of bit 11 read at bit 12, and bits 5 and 3 come from the high byte. Example:
                    // 0x0FFF+1=0x1000 sets H only.
                    int hl = GetPair(2), operand = GetPair(p), result = hl + operand;
                    reg[F] = reg[F] & (FlagS | FlagZ | FlagPV) | result >> 16 | (hl ^ operand ^ result) >> 8 & FlagH | result >> 8 & 0x28;
                    SetPair(2, result);
                    t += 7;
                    break;
                case 0x02:
                    // p 0 and 1 address memory through BC or DE with A. p 2 is LD (nn),HL or LD
                    // HL,(nn) at 16 T-states, and p 3 is LD (nn),A or LD A,(nn) at 13.
                    address = p < 2 ? GetPair(p) : ReadNextWord();
                    t += p < 2 ? 3 : p == 2 ? 12 : 9;
                    if (y == 4)
                        WriteWord(address, GetPair(2));
                    else if (y == 5)
                        SetPair(2, memory.ReadWord(address));
                    else if ((y & 1) == 0)
                        memory.WriteByte(address, reg[A]);
                    else
                        reg[A] = memory.ReadByte(address);
                    break;
                case 0x03:
                    // INC rr and DEC rr change no flags, and SetPair masks, so DEC SP from 0 gives
                    // 0xFFFF.
                    SetPair(p, GetPair(p) + ((y & 1) == 0 ? 1 : -1));
                    t += 2;
                    break;
                case 0x04:
                case 0x05:
                    // y=6 means (HL), or (IX+d) after a prefix, whose Address call reads d and
                    // adds 8 T-states.
                    address = y == 6 ? Address() : 0;
                    value = y == 6 ? memory.ReadByte(address) : Get8(y);
                    int changed = (value + (z == 4 ? 1 : -1)) & 0xFF;
                    // INC sets H when the low nibble wraps to 0 and PV when the result is 0x80.
                    // DEC sets N, sets H when the old low nibble was 0, and sets PV when the old
                    // value was 0x80. Both keep carry. Example: DEC of 0x80 gives 0x7F with H, PV
                    // and N set.
                    if (z == 4)
                        reg[F] = reg[F] & FlagC | szp[changed] & ~FlagPV | ((changed & 0xF) == 0 ? FlagH : 0) | (changed == 0x80 ? FlagPV : 0);
                    else
                        reg[F] = reg[F] & FlagC | FlagN | szp[changed] & ~FlagPV | ((value & 0xF) == 0 ? FlagH : 0) | (value == 0x80 ? FlagPV : 0);
                    if (y != 6)
                        Set8(y, changed);
                    else
                    {
                        memory.WriteByte(address, changed);
                        t += 7;
                    }
                    break;
                case 0x06:
                    if (y != 6)
                        Set8(y, ReadNext());
                    else
                    {
                        address = Address();
                        memory.WriteByte(address, ReadNext());
                        // (IX+d) already got 8 T-states from Address, so LD (IX+d),n ends at
                        // 4+4+8+3=19 T-states, against 10 for LD (HL),n.
                        t += index == 0 ? 3 : 0;
                    }
                    t += 3;
                    break;
                case 0x07:
                    Accumulator(y);
                    break;
                case 0xC0:
                    // RET cc costs 5 T-states, or 11 when Return runs.
                    t++;
                    if (Condition(y))
                        Return();
                    break;
                case 0xC1:
                    // Odd y selects 1 RET, 3 EXX, 5 JP (HL) and 7 LD SP,HL; even y POPs pair p,
                    // with p=3 meaning AF.
                    if (y == 1)
                        Return();
                    else if (y == 3)
                    {
                        // EXX swaps BC, DE and HL only; Swap(n, n) exchanges one register with its
                        // alternate.
                        for (int n = B; n <= L; n++)
                            Swap(n, n);
                    }
                    else if (y == 5)
                        pc = GetPair(2);
                    else if (y == 7)
                    {
                        sp = GetPair(2);
                        t += 2;
                    }
                    else
                    {
                        value = Pop();
                        t += 6;
                        if (p != 3)
                            SetPair(p, value);
                        else
                        {
                            reg[A] = value >> 8;
                            reg[F] = value & 0xFF;
                        }
                    }
                    break;
                case 0xC2:
                case 0xC4:
                    // JP, CALL and their conditional forms
                    address = ReadNextWord();
                    t += 6;
                    // CALL nn arrives here from case 0xC5 and JP nn from case 0xC3. Conditional
                    // forms read nn either way, so pc moves past it when the jump is not taken.
                    if (op == 0xCD || z == 4 && Condition(y))
                        Call(address);
                    else if (op == 0xC3 || z == 2 && Condition(y))
                        pc = address;
                    break;
                case 0xC3:
                    if (y == 0)
                        goto case 0xC2;
                    // y selects 2 OUT (n),A, 3 IN A,(n), 4 EX (SP),HL, 5 EX DE,HL, 6 DI and 7 EI.
                    // y 0 is JP nn, and y 1 (CB) is taken by Step before Execute is reached.
                    if (y == 2)
                    {
                        // OUT (n),A and IN A,(n) use port A*256+n, and the IN leaves the flags
                        // unchanged.
                        io.WritePort(reg[A] << 8 | ReadNext(), reg[A]);
                        t += 7;
                    }
                    else if (y == 3)
                    {
                        reg[A] = io.ReadPort(reg[A] << 8 | ReadNext()) & 0xFF;
                        t += 7;
                    }
                    else if (y == 4)
                    {
                        // EX (SP),HL exchanges with IX or IY after a prefix, since GetPair(2)
                        // follows index.
                        value = memory.ReadWord(sp);
                        WriteWord(sp, GetPair(2));
                        SetPair(2, value);
                        t += 15;
                    }
                    else if (y == 5)
                    {
                        // EX DE,HL is the one that a prefix leaves on HL
                        index = 0;
                        value = GetPair(1);
                        SetPair(1, GetPair(2));
                        SetPair(2, value);
                    }
                    else
                        iff1 = iff2 = y == 7;
                    break;
                case 0xC5:
                    if (y == 1)
                        goto case 0xC4;
                    // PUSH AF joins A and F, while other pairs go through GetPair so that PUSH IX
                    // works; each costs 11 T-states.
                    Push(p == 3 ? reg[A] << 8 | reg[F] : GetPair(p));
                    t += 7;
                    break;
                case 0xC6:
                    Alu(y, ReadNext());
                    t += 3;
                    break;
                case 0xC7:
                    // RST pushes pc and jumps to y*8, so 0xFF (y=7) goes to 0x38.
                    Call(y << 3);
                    break;
                default:
                    // LD (HL),r and LD r,(HL) use reg[z] and reg[y] directly, so after a prefix LD
                    // (IX+d),H stores the real H rather than IXH. Register-to-register forms go
                    // through Get8 and Set8 and so may use the index halves.
                    if (op < 0x80 && y == 6)
                        memory.WriteByte(Address(), reg[z]);
                    else
                    {
                        value = z == 6 ? memory.ReadByte(Address()) : Get8(z);
                        if (op >= 0x80)
                            Alu(y, value);
                        else if (z == 6)
                            reg[y] = value;
                        else
                            Set8(y, value);
                    }
                    // Only the memory forms pay 3 T-states for the access, on top of any 8 from
                    // Address.
                    t += op < 0x80 && y == 6 || z == 6 ? 3 : 0;
                    break;
            }
        }

        void ExecuteCB()
        {
            // the displacement and the opcode of DDCB and FDCB are not fetches
            int address = Address();
            // For indexed forms the displacement precedes this opcode in the byte stream, which is
            // why Address is called before it is read.
            int op = index == 0 ? Fetch() : ReadNext();
            // T-states: 8 for a register operand, 12 for BIT n,(HL) and 15 for other (HL) forms.
            // With a prefix, (IX+d) costs 20 for BIT and 23 for the rest.
            t += (index == 0 ? 4 : 0) + ((op & 7) != 6 && index == 0 ? 0 : (op & 0xC0) == 0x40 ? 4 : 7);

            int y = op >> 3 & 7, z = op & 7, carry, result;
            // With a prefix every opcode works on memory. When z is not 6, the result is also
            // copied into reg[z], the real register rather than an index half.
            bool inMemory = index != 0 || z == 6;
            int value = inMemory ? memory.ReadByte(address) : reg[z];

            // Opcodes 0x80 to 0xBF are RES and 0xC0 to 0xFF are SET, and neither changes the
            // flags.
            if (op >= 0x80)
                result = op >= 0xC0 ? value | 1 << y : value & ~(1 << y);
            else if (op >= 0x40)
            {
                result = value & 1 << y;
                // BIT sets H and keeps carry. It sets Z and PV when the bit is clear, and S only
                // when bit 7 is tested and set. It writes nothing back.
                reg[F] = reg[F] & FlagC | FlagH | result & FlagS | (result == 0 ? FlagZ | FlagPV : 0) | value & 0x28;
                return;
            }
            else if ((y & 1) == 0)
            {
                // RLC, RL, SLA, SLL
                carry = value >> 7;
                // Bit 0 gets the old bit 7 for RLC, the old carry for RL, 0 for SLA and 1 for SLL.
                // Carry receives the bit shifted out, and H and N are cleared. Example: SLL 0x80
                // gives 0x01 with carry set.
                result = (value << 1 | (y == 0 ? carry : y == 2 ? reg[F] & FlagC : y == 6 ? 1 : 0)) & 0xFF;
                reg[F] = szp[result] | carry;
            }
            else
            {
                // RRC, RR, SRA, SRL
                carry = value & 1;
                // Bit 7 gets the old bit 0 for RRC, the old carry for RR, its own old value for
                // SRA and 0 for SRL.
                result = value >> 1 | (y == 1 ? carry << 7 : y == 3 ? (reg[F] & FlagC) << 7 : y == 5 ? value & 0x80 : 0);
                reg[F] = szp[result] | carry;
            }

            if (inMemory)
                memory.WriteByte(address, result);
            if (z != 6)
                reg[z] = result;
        }

        void ExecuteED(int op)
        {
            // address is HL, and since a prefix never reaches ExecuteED, it is always the real HL.
            int y = op >> 3 & 7, z = op & 7, p = y >> 1, value, address = GetPair(2);
            t += 4;

            // Outside 0x40 to 0x7F, only 0xA0-0xA3, 0xA8-0xAB, 0xB0-0xB3 and 0xB8-0xBB act, as
            // block instructions; every other opcode does nothing for 8 T-states.
            if (op < 0x40 || op >= 0x80)
            {
                if (op >= 0xA0 && op < 0xC0 && z < 4 && y >= 4)
                    BlockInstruction(y, z);
                return;
            }

            switch (z)
            {
                case 0:
                    // IN r,(C) reads port BC, keeps carry and takes S, Z and PV from the value;
                    // with y=6 it only sets the flags.
                    value = io.ReadPort(GetPair(0)) & 0xFF;
                    reg[F] = reg[F] & FlagC | szp[value];
                    if (y != 6)
                        reg[y] = value;
                    t += 4;
                    break;
                case 1:
                    // With y=6 this outputs 0 to port BC.
                    io.WritePort(GetPair(0), y == 6 ? 0 : reg[y]);
                    t += 4;
                    break;
                case 2:
                    // Even y is SBC HL,rr and odd y is ADC HL,rr. Carry is bit 16, which a
                    // negative result also sets through its sign bits. S and bits 5 and 3 come
                    // from bits 15, 13 and 11, and the overflow sign bit moves from 15 to 2.
                    // Example: 0x7FFF+1 gives 0x8000 with S, H and PV set.
                    int operand = GetPair(p), carry = reg[F] & FlagC;
                    int result = (y & 1) == 0 ? address - operand - carry : address + operand + carry;
                    int overflow = (y & 1) == 0 ? (address ^ operand) & (address ^ result) : ~(address ^ operand) & (address ^ result);
                    reg[F] = result >> 16 & FlagC | result >> 8 & 0xA8 | ((result & 0xFFFF) == 0 ? FlagZ : 0)
                        | (address ^ operand ^ result) >> 8 & FlagH | overflow >> 13 & FlagPV | ((y & 1) == 0 ? FlagN : 0);
                    SetPair(2, result);
                    t += 7;
                    break;
                case 3:
                    // LD (nn),rr and LD rr,(nn) cost 20 T-states, and p=2 here always means HL.
                    address = ReadNextWord();
                    if ((y & 1) == 0)
                        WriteWord(address, GetPair(p));
                    else
                        SetPair(p, memory.ReadWord(address));
                    t += 12;
                    break;
                case 4:
                    // NEG is computed as 0 minus the old A through Alu's SUB.
                    value = reg[A];
                    reg[A] = 0;
                    Alu(2, value);
                    break;
                case 5:
                    // Both RETN and RETI copy IFF2 into IFF1 before returning.
                    iff1 = iff2;
                    Return();
                    break;
                case 6:
                    // y&3 of 0 or 1 gives IM 0, 2 gives IM 1 and 3 gives IM 2; for example, ED 5E
                    // has y=3.
                    im = System.Math.Max(0, (y & 3) - 1);
                    break;
                default:
                    // y selects 0 LD I,A, 1 LD R,A, 2 LD A,I, 3 LD A,R, 4 RRD and 5 RLD; 6 and 7
                    // do nothing.
                    if (y == 0)
                        i = reg[A];
                    else if (y == 1)
                        r = reg[A];
                    else if (y < 4)
                    {
                        reg[A] = y == 2 ? i : r;
                        reg[F] = reg[F] & FlagC | szp[reg[A]] & ~FlagPV | (iff2 ? FlagPV : 0);
                    }
                    else if (y < 6)
                    {
                        // RRD and RLD
                        value = memory.ReadByte(address);
                        // RRD moves A's low nibble into the top of the byte, the byte's top nibble
                        // to its bottom, and its bottom nibble into A; RLD turns the other way.
                        // Example: with A=0x12 and (HL)=0x34, RRD gives (HL)=0x23 and A=0x14.
                        memory.WriteByte(address, (y == 4 ? reg[A] << 4 | value >> 4 : value << 4 | reg[A] & 0xF) & 0xFF);
                        reg[A] = reg[A] & 0xF0 | (y == 4 ? value & 0xF : value >> 4);
                        reg[F] = reg[F] & FlagC | szp[reg[A]];
                        t += 9;
                    }
                    // LD I,A and LD R,A come to 9 T-states, and RRD and RLD to 18.
                    t += y < 6 ? 1 : 0;
                    break;
            }
        }

        // LDI, CPI, INI, OUTI and their decrementing (y odd) and repeating (y 6 and 7) forms.
        void BlockInstruction(int y, int z)
        {
            // For the input forms (z=2) value comes from port BC, otherwise from (HL). HL moves by
            // step before the rest of the instruction runs.
            int step = (y & 1) == 0 ? 1 : -1, hl = GetPair(2), k;
            int value = z == 2 ? io.ReadPort(GetPair(0)) & 0xFF : memory.ReadByte(hl);
            bool repeat;
            // Together with the 8 T-states counted by Step and ExecuteED, one pass costs 16.
            t += 8;
            SetPair(2, hl + step);

            if (z < 2)
            {
                SetPair(0, GetPair(0) - 1);
                repeat = GetPair(0) != 0;
                // For LDI, A plus the byte supplies bit 3 and, from its bit 1, bit 5 of F. For
                // CPI, k is A minus the byte.
                k = z == 0 ? value + reg[A] : (reg[A] - value) & 0xFF;
                if (z == 0)
                {
                    memory.WriteByte(GetPair(1), value);
                    SetPair(1, GetPair(1) + step);
                    reg[F] = reg[F] & (FlagS | FlagZ | FlagC) | k & 0x08 | (k & 0x02) << 4;
                }
                else
                {
                    reg[F] = reg[F] & FlagC | FlagN | szp[k] & (FlagS | FlagZ) | (reg[A] ^ value ^ k) & FlagH;
                    // CPIR and CPDR also stop on a match, when k is 0.
                    repeat &= k != 0;
                }
                // PV stays set while BC is nonzero after the decrement.
                reg[F] |= GetPair(0) != 0 ? FlagPV : 0;
            }
            else
            {
                // B is decremented before OUTI sends, so the port address carries the new B.
                reg[B] = (reg[B] - 1) & 0xFF;
                if (z == 2)
                    memory.WriteByte(hl, value);
                else
                    io.WritePort(GetPair(0), value);
                // k adds the byte to C plus step for input, or to the new L for output. A sum over
                // 255 sets H and C, PV is the parity of (k&7) XOR B, and N copies bit 7 of the
                // byte.
                k = value + ((z == 2 ? reg[C] + step : hl + step) & 0xFF);
                reg[F] = szp[reg[B]] & ~FlagPV | (value & 0x80) >> 6 | (k > 0xFF ? FlagH | FlagC : 0) | szp[(k & 7) ^ reg[B]] & FlagPV;
                repeat = reg[B] != 0;
            }

            if (repeat && y >= 6)
            {
                // A repeating form steps pc back onto its two-byte opcode and costs 21 T-states
                // instead of 16, so each Step runs exactly one pass.
                pc = (pc - 2) & 0xFFFF;
                t += 5;
            }
        }

        // RLCA, RRCA, RLA, RRA, DAA, CPL, SCF and CCF.
        void Accumulator(int y)
        {
            // f starts with only S, Z and PV, so H and N are cleared unless a case sets them.
            int a = reg[A], f = reg[F] & (FlagS | FlagZ | FlagPV), carry = reg[F] & FlagC;

            switch (y)
            {
                // y selects 0 RLCA, 1 RRCA, 2 RLA, 3 RRA, 4 DAA, 5 CPL, 6 SCF and 7 CCF.
                case 0: carry = a >> 7; a = a << 1 | carry; break;
                case 1: carry = a & 1; a = a >> 1 | carry << 7; break;
                case 2: a = a << 1 | carry; carry = a >> 8; break;
                case 3: a = a >> 1 | carry << 7; carry = reg[A] & 1; break;
                case 4:
                    // DAA adds 6, or subtracts it when N is set, if H is set or the low nibble
                    // exceeds 9. It adds or subtracts 0x60 as well if carry is set or A exceeds
                    // 0x99. Example: A=0x9A after an ADD gives 0x9A+0x66=0x00, with Z and carry
                    // set.
                    int correction = (reg[F] & FlagH) != 0 || (a & 0xF) > 9 ? 6 : 0;
                    if (carry != 0 || a > 0x99)
                    {
                        correction |= 0x60;
                        carry = 1;
                    }
                    a = ((reg[F] & FlagN) != 0 ? a - correction : a + correction) & 0xFF;
                    // H is set when bit 4 changed, and N is kept.
                    f = szp[a] | reg[F] & FlagN | (a ^ reg[A]) & FlagH;
                    break;
                case 5: a ^= 0xFF; f |= reg[F] & FlagC | FlagH | FlagN; break;
                case 6: carry = 1; break;
                // CCF moves the old carry into H and inverts the carry.
                default: f |= carry << 4; carry ^= 1; break;
            }

            reg[A] = a & 0xFF;
            // Bits 5 and 3 always come from the new A.
            reg[F] = f | reg[A] & 0x28 | carry;
        }

        // ADD, ADC, SUB, SBC, AND, XOR, OR and CP of A with value.
        void Alu(int operation, int value)
        {
            // Operation selects 0 ADD, 1 ADC, 2 SUB, 3 SBC, 4 AND, 5 XOR, 6 OR and 7 CP; only ADC
            // and SBC take the carry in.
            int a = reg[A], carry = (operation & 1) != 0 && operation < 4 ? reg[F] & FlagC : 0, result;

            if (operation < 2)
            {
                result = a + value + carry;
                // Carry is bit 8 of the sum. Overflow means both operands share a sign that the
                // result lacks, and it moves from bit 7 to bit 2. Example: 0x7F+1 gives 0x80 with
                // S, H and PV set.
                reg[F] = szp[result & 0xFF] & ~FlagPV | result >> 8 | (a ^ value ^ result) & FlagH | (~(a ^ value) & (a ^ result) & 0x80) >> 5;
            }
            else if (operation < 4 || operation == 7)
            {
                result = a - value - carry;
                // A negative result sets carry through its sign bits. Overflow means the operands
                // differ in sign and the result's sign differs from A's.
                reg[F] = szp[result & 0xFF] & ~FlagPV | result >> 8 & FlagC | FlagN | (a ^ value ^ result) & FlagH | ((a ^ value) & (a ^ result) & 0x80) >> 5;
                if (operation == 7)
                {
                    // CP leaves A unchanged and takes bits 5 and 3 from the operand.
                    reg[F] = reg[F] & ~0x28 | value & 0x28;
                    return;
                }
            }
            else
            {
                result = operation == 4 ? a & value : operation == 5 ? a ^ value : a | value;
                // AND sets H, and all three logical operations clear N and carry.
                reg[F] = szp[result] | (operation == 4 ? FlagH : 0);
            }

            reg[A] = result & 0xFF;
        }

        bool Condition(int y)
        {
            // The condition holds when the flag's state matches y's low bit. Example: y=0 (NZ)
            // tests FlagZ and holds when Z is clear, and y=7 (M) holds when S is set.
            return ((reg[F] & conditionFlags[y >> 1]) != 0) == ((y & 1) != 0);
        }

        int Fetch()
        {
            // Only opcode fetches count and step R; operands and displacements go through
            // ReadNext.
            fetchCounter++;
            r = r & 0x80 | (r + 1) & 0x7F;
            return ReadNext();
        }

        int ReadNext()
        {
            int value = memory.ReadByte(pc);
            pc = (pc + 1) & 0xFFFF;
            return value;
        }

        int ReadNextWord()
        {
            int low = ReadNext();
            return ReadNext() << 8 | low;
        }

        void WriteWord(int address, int value)
        {
            // The low byte goes to address and the high byte to address+1 wrapped to 16 bits, each
            // through WriteByte, so the memory's write rules apply to each byte.
            memory.WriteByte(address, value & 0xFF);
            memory.WriteByte((address + 1) & 0xFFFF, value >> 8 & 0xFF);
        }

        void Push(int value)
        {
            // The stack grows down: SP drops by 2, then the word is stored with its low byte at
            // the new SP.
            sp = (sp - 2) & 0xFFFF;
            WriteWord(sp, value);
        }

        int Pop()
        {
            int value = memory.ReadWord(sp);
            sp = (sp + 2) & 0xFFFF;
            return value;
        }

        void Call(int address)
        {
            // pc already points past the operand, so it is the return address; CALL totals 17
            // T-states and RST 11.
            Push(pc);
            pc = address;
            t += 7;
        }

        void Return()
        {
            pc = Pop();
            t += 6;
        }

        // The address of (HL), or of (IX+d) and (IY+d), whose displacement takes 8 T-states more.
        int Address()
        {
            // Without a prefix this is plain HL and costs nothing.
            if (index == 0)
                return GetPair(2);

            t += 8;
            // d is signed: IX=0x8000 with d=0xFE gives 0x7FFE.
            return (GetPair(2) + (sbyte)ReadNext()) & 0xFFFF;
        }

        // BC, DE, HL (or IX, IY) and SP, numbered as the opcodes number them.
        int GetPair(int p)
        {
            // p 2 goes through Get8 of 4 and 5, so it yields IX or IY after a prefix, while BC and
            // DE are unaffected by index.
            return p == 3 ? sp : Get8(p * 2) << 8 | Get8(p * 2 + 1);
        }

        void SetPair(int p, int value)
        {
            if (p == 3)
                sp = value & 0xFFFF;
            else
            {
                Set8(p * 2, value >> 8);
                Set8(p * 2 + 1, value);
            }
        }

        // a register numbered as the opcodes number them; after a prefix H and L are IX's or IY's halves
        int Get8(int n)
        {
            // Example: with index 4, H (4) maps to reg[8] and L (5) to reg[9].
            return reg[n == H || n == L ? n + index : n];
        }

        void Set8(int n, int value)
        {
            // Masking to 8 bits lets SetPair pass a whole word for the low half.
            reg[n == H || n == L ? n + index : n] = value & 0xFF;
        }

        void Swap(int first, int second)
        {
            int value = reg[first];
            reg[first] = alternate[first];
            alternate[first] = value;
            // Swap(A, F) exchanges A and then F, while Swap(n, n) exchanges only n.
            if (second != first)
                Swap(second, second);
        }
    }
}
