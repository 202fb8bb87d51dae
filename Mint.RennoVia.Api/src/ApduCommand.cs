/*
 * Builds command byte arrays for the processor. Each constructor fixes the class byte to
 * CLA_RENNOVIA and fills any omitted P1, P2 or data with zero, zero and null. createApdu then lays
 * the fields out as a 5-byte header followed by optional data.
 */
namespace Mint.RennoVia.Api
{
    using Mint.RennoVia.Core;
    internal sealed class ApduCommand
    {
        private static byte CLA_RENNOVIA = 0xA0;

        public byte Cla { get; private set; }
        public byte Instruction { get; private set; }
        public byte P1 { get; private set; }
        public byte P2 { get; private set; }
        public byte[] Data { get; private set; }

        internal ApduCommand(byte instruction, byte p1, byte p2, byte[] inputData)
        {
            Cla = CLA_RENNOVIA;
            Instruction = instruction;
            P1 = p1;
            P2 = p2;
            Data = inputData;
        }

        internal ApduCommand(byte instruction, byte[] inputData)
            : this(instruction, 0x00, 0x00, inputData)
        { 
        }

        internal ApduCommand(byte instruction, byte p1, byte p2)
            : this(instruction, p1, p2, null )
        { 
        }

        internal ApduCommand(byte instruction, byte p1, byte[] inputData)
            : this(instruction, p1, 0x00, inputData )
        { 
        }

        internal ApduCommand(byte instruction, byte p1)
            : this(instruction, p1, 0x00, null )
        { 
        }

        internal ApduCommand(byte instruction)
            : this(instruction, 0x00, 0x00, null )
        { 
        }

        /// <summary>
        /// The header is class, instruction, P1, P2 and a length byte. For example, instruction
        /// 0xB0 with no data gives 5 bytes ending in 0x00, while 3 data bytes give 8 bytes with
        /// byte 4 set to 3 and the data at offsets 5 to 7.
        /// </summary>
        internal byte[] createApdu()
        {
            byte[] apduCmd;

            if (Data == null)
            {
                apduCmd = new byte[5]; 
            }
            else
            {
                apduCmd = new byte[5 + Data.Length];
                apduCmd[4] = (byte)Data.Length;
                ArrayUtility.CopyArray(Data, 0, Data.Length, apduCmd, 5);
            }

            apduCmd[0] = Cla;
            apduCmd[1] = Instruction;
            apduCmd[2] = P1;
            apduCmd[3] = P2;

            return apduCmd;
        }
    }
}
