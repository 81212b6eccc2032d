/*
 * Keeps the pressed state of an 8-row key matrix, fed by numeric key codes through OnKeyDown and
 * OnKeyUp and read back through Matrix. Each row is an int whose low five bits are columns, and a
 * cleared bit means that key is down. OnKeyDown clears bits and OnKeyUp sets the same bits again,
 * so a code changes only the bits it owns and codes with no case leave the matrix as it is. One
 * host key drives two positions, and several host keys share a single position.
 */
namespace Emulation.Computers.ZxSpectrum
{
    public class Keyboard
    {
        /// <summary>
        /// Column masks: T0 is bit 0 (value 1) up to T4 at bit 4 (value 16); each case below pairs
        /// one of them with a row index.
        /// </summary>
        const int T0 = 1 << 0;
        const int T1 = 1 << 1;
        const int T2 = 1 << 2;
        const int T3 = 1 << 3;
        const int T4 = 1 << 4;

        /// <summary>
        /// Eight row words, indexed 0 to 7; a 0 in a column bit means that key is pressed, a 1
        /// means released.
        /// </summary>
        int[] matrix;
        /// <summary>
        /// Set while key code 18 is held and cleared on its release; it never touches the matrix.
        /// </summary>
        bool P_Alt;

        public Keyboard()
        {
            matrix = new int[8];

            // Every row starts at int.MaxValue, all bits but the sign bit set, so all five columns
            // read 1 and no key counts as pressed. Pressing A then makes row 1 int.MaxValue & ~1,
            // whose low five bits are 11110.
            for (int i = 0; i < 8; i++ )
                matrix[i] = int.MaxValue;            
        }

        /// <summary>
        /// Returns the very array the key handlers change, so a caller holding it sees later
        /// presses and releases, and writes through it change the keyboard state.
        /// </summary>
        public int[] Matrix
        {
            get { return matrix; }
        }

        /// <summary>
        /// Clears the key's column bit in its row with &amp;= ~mask; pressing an already held key
        /// leaves the bit at 0.
        /// </summary>
        public void OnKeyDown(int key)
        {
            switch(key)
            {
                // One host key presses two matrix positions at once: row 4 bit 0, the same bit as
                // the 0 key, and row 0 bit 0, the same bit as caps shift.
                case 8: // del == caps shift + 0
                    matrix[4] &= ~T0;
                    matrix[0] &= ~T0;
                    break;
                case 13: // enter
                    matrix[6] &= ~T0;
                    break;
		        case 16: // caps shift
			        matrix [0] &= ~T0;
			        break;
		        case 17: // symbol shift
			        matrix [7] &= ~T1;
			        break;
                case 18: // altgr
                    P_Alt = true;
			        break;
		        case 32: // space
			        matrix [7] &= ~T0;
			        break;
		        // The arrow cases reuse digit bits: left is row 3 bit 4 like 5, down row 4 bit 4
		        // like 6, up row 4 bit 3 like 7, right row 4 bit 2 like 8.
		        case 37: // left
			        matrix [3] &= ~T4;
			        break;
		        case 38: // up
			        matrix [4] &= ~T3;
			        break;
		        case 39: // right
			        matrix [4] &= ~T2;
			        break;
		        case 40: // down
			        matrix [4] &= ~T4;
			        break;
		        case 48: // 0
			        matrix [4] &= ~T0;
			        break;
		        case 49: // 1
			        matrix [3] &= ~T0;
			        break;
		        case 50: // 2
			        matrix [3] &= ~T1;
			        break;
		        case 51: // 3
			        matrix [3] &= ~T2;
			        break;
		        case 52: // 4
			        matrix [3] &= ~T3;
			        break;
		        case 53: // 5
			        matrix [3] &= ~T4;
			        break;
		        case 54: // 6
			        matrix [4] &= ~T4;
			        break;
		        case 55: // 7
			        matrix [4] &= ~T3;
			        break;
		        case 56: // 8
			        matrix [4] &= ~T2;
			        break;
		        case 57: // 9
			        matrix [4] &= ~T1;
			        break;
		        case 65: // A
			        matrix [1] &= ~T0;
			        break;
		        case 66: // B
			        matrix [7] &= ~T4;
			        break;
		        case 67: // C
			        matrix [0] &= ~T3;
			        break;
		        case 68: // D
			        matrix [1] &= ~T2;
			        break;
		        case 69: // E
			        matrix [2] &= ~T2;
			        break;
		        case 70: // F
			        matrix [1] &= ~T3;
			        break;
		        case 71: // G
			        matrix [1] &= ~T4;
			        break;
		        case 72: // H
			        matrix [6] &= ~T4;
			        break;
		        case 73: // I
			        matrix [5] &= ~T2;
			        break;
		        case 74: // J
			        matrix [6] &= ~T3;
			        break;
		        case 75: // K
			        matrix [6] &= ~T2;
			        break;
		        case 76: // L
			        matrix [6] &= ~T1;
			        break;
		        case 77: // M
			        matrix [7] &= ~T2;
			        break;
		        case 78: // N
			        matrix [7] &= ~T3;
			        break;
		        case 79: // O
			        matrix [5] &= ~T1;
			        break;
		        case 80: // P
			        matrix [5] &= ~T0;
			        break;
		        case 81: // Q
			        matrix [2] &= ~T0;
			        break;
		        case 82: // R
			        matrix [2] &= ~T3;
			        break;
		        case 83: // S
			        matrix [1] &= ~T1;
			        break;
		        case 84: // T
			        matrix [2] &= ~T4;
			        break;
		        case 85: // U
			        matrix [5] &= ~T3;
			        break;
		        case 86: // V
			        matrix [0] &= ~T4;
			        break;
		        case 87: // W
			        matrix [2] &= ~T1;
			        break;
		        case 88: // X
			        matrix [0] &= ~T2;
			        break;
		        case 89: // Y
			        matrix [5] &= ~T4;
			        break;
		        case 90: // Z
			        matrix [0] &= ~T1;
			        break;		
            }
        }

        /// <summary>
        /// Sets the bit OnKeyDown cleared for the same code, with |= mask. Because bits are shared,
        /// releasing one key marks its position released even while another key on that bit is
        /// held: releasing del while caps shift is down sets row 0 bit 0 back to 1.
        /// </summary>
        public void OnKeyUp(int key)
        {
            switch (key)
            {
		        // Releases both positions del pressed, caps shift included.
		        case 8: // del
			        matrix [4] |= T0;
			        matrix [0] |= T0;
			        break;
		        case 13: // enter
			        matrix [6] |= T0;
			        break;
		        case 16: // caps shit
			        matrix [0] |= T0;
			        break;
		        case 17: // sym shift
			        matrix [7] |= T1;
			        break;
		        case 18: // alt
                    P_Alt = false;
			        break;
		        case 32: // space
			        matrix [7] |= T0;
			        break;
		        case 37: // left
			        matrix [3] |= T4;
			        break;
		        case 38: // up
			        matrix [4] |= T3;
			        break;
		        case 39: // right 
			        matrix [4] |= T2;
			        break;
		        case 40: // down
			        matrix [4] |= T4;			
			        break;
		        case 48: // 0
			        matrix [4] |= T0;
			        break;
		        case 49: // 1
			        matrix [3] |= T0;
			        break;
		        case 50: // 2
			        matrix [3] |= T1;
			        break;
		        case 51: // 3
			        matrix [3] |= T2;
			        break;
		        case 52: // 4
			        matrix [3] |= T3;
			        break;
		        case 53: // 5
			        matrix [3] |= T4;
			        break;
		        case 54: // 6
			        matrix [4] |= T4;
			        break;
		        case 55: // 7
			        matrix [4] |= T3;
			        break;
		        case 56: // 8
			        matrix [4] |= T2;
			        break;
		        case 57: // 9
			        matrix [4] |= T1;
			        break;
		        case 65: // A
			        matrix [1] |= T0;
			        break;
		        case 66: // B
			        matrix [7] |= T4;
			        break;
		        case 67: // C
			        matrix [0] |= T3;
			        break;
		        case 68: // D
			        matrix [1] |= T2;
			        break;
		        case 69: // E
			        matrix [2] |= T2;
			        break;
		        case 70: // F
			        matrix [1] |= T3;
			        break;
		        case 71: //  G
			        matrix [1] |= T4;
			        break;
		        case 72: //  H
			        matrix [6] |= T4;
			        break;
		        case 73: // I
			        matrix [5] |= T2;
			        break;
		        case 74: // J
			        matrix [6] |= T3;
			        break;
		        case 75: // K
			        matrix [6] |= T2;
			        break;
		        case 76: // L
			        matrix [6] |= T1;
			        break;
		        case 77: // M
			        matrix [7] |= T2;
			        break;
		        case 78: // N
			        matrix [7] |= T3;
			        break;
		        case 79: // O
			        matrix [5] |= T1;
			        break;
		        case 80: // P
			        matrix [5] |= T0;
			        break;
		        case 81: // Q
			        matrix [2] |= T0;
			        break;
		        case 82: // R
			        matrix [2] |= T3;
			        break;
		        case 83: // S
			        matrix [1] |= T1;
			        break;
		        case 84: // T
			        matrix [2] |= T4;
			        break;
		        case 85: // U
			        matrix [5] |= T3;
			        break;
		        case 86: // V
			        matrix [0] |= T4;
			        break;
		        case 87: // W
			        matrix [2] |= T1;
			        break;
		        case 88: // X
			        matrix [0] |= T2;
			        break;
		        case 89: // Y
			        matrix [5] |= T4;
			        break;
		        case 90: // Z
			        matrix [0] |= T1;
			        break;		
            }
        }
    }
}
