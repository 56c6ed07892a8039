// Stand-in for Measurement Computing's MccDaq library and a DAS08 board wired to an
// EVTARA-200, for machines that have neither. The library side holds only the members
// that CybeRio calls; SimulatedBoard is the board and instrument behind them, set up by
// the tests and the example.
namespace MccDaq
{
    using System;
    using System.Collections.Generic;

    public enum DigitalPortType
    {
        AuxPort
    }

    public enum DigitalLogicState
    {
        Low,
        High
    }

    public enum Range
    {
        Bip5Volts
    }

    public static class GlobalConfig
    {
        // how many boards are installed
        public static int NumBoards
        {
            get { return SimulatedBoard.Installed.Count; }
        }
    }

    public class BoardConfig
    {
        /// <summary>
        /// Always 0 here, and nothing is returned; MccDaq reports the board's type code and returns
        /// an ErrorInfo.
        /// </summary>
        public void GetBoardType(out int boardType)
        {
            // the simulated boards carry no type number
            boardType = 0;
        }
    }

    public class MccBoard
    {
        private SimulatedBoard board;

        public MccBoard(int boardNum)
        {
            // no board under that number: an empty one without a name
            if (!SimulatedBoard.Installed.TryGetValue(boardNum, out board))
                board = new SimulatedBoard { Name = "" };
        }

        public string BoardName
        {
            get { return board.Name; }
        }

        public BoardConfig BoardConfig { get; } = new BoardConfig();

        /// <summary>
        /// Channel and range are ignored and Signal is called on every read, unlike MccDaq, which
        /// samples the given channel at that range and returns an ErrorInfo.
        /// </summary>
        public void AIn(int chan, Range range, out short dataValue)
        {
            dataValue = board.Signal();
        }

        public void DBitIn(DigitalPortType portType, int bitNum, out DigitalLogicState bitValue)
        {
            bitValue = board.ReadBit(bitNum);
        }

        public void DBitOut(DigitalPortType portType, int bitNum, DigitalLogicState bitValue)
        {
            board.WriteBit(bitNum, bitValue);
        }
    }

    /// <summary>
    /// A simulated DAS08 board and the EVTARA-200 wired to its AuxPort and analog input
    /// </summary>
    public class SimulatedBoard
    {
        // the installed boards, by board number
        public static readonly Dictionary<int, SimulatedBoard> Installed = new Dictionary<int, SimulatedBoard>();

        public string Name = "DAS08";

        // input levels: 0 reflective mark sensor, 1 pushbutton, 2 dosimeter sensor
        public DigitalLogicState[] Inputs = new DigitalLogicState[3];

        // the last level written on each output bit 0..3
        public DigitalLogicState[] Outputs = new DigitalLogicState[4];

        // 12-bit counts 0..4095 of Bip5Volts, asked anew on every AIn
        public Func<short> Signal;

        // the 64 characters held in the 93C46 EEPROM
        public string Eeprom;

        // 93C46 wiring: outputs SK, DI, CS and input DO, each through an inverting buffer
        private const int SK = 0, DI = 2, CS = 3, DO = 2;

        private int received = -1;  // bits clocked in after the start bit, -1 while none came
        private int command;        // 2-bit opcode and 6-bit address
        private int shifter;        // bit 16 is on DO during a READ: a dummy 0, then the word MSB first
        private bool driving;       // the chip drives DO

        private bool Pin(int bit)
        {
            // the level at the chip: an output written Low is a 1
            return Outputs[bit] == DigitalLogicState.Low;
        }

        internal DigitalLogicState ReadBit(int bit)
        {
            if (bit == DO && driving)
                return (shifter & 0x10000) != 0 ? DigitalLogicState.Low : DigitalLogicState.High;
            return Inputs[bit];
        }

        internal void WriteBit(int bit, DigitalLogicState level)
        {
            bool rising = bit == SK && !Pin(SK) && level == DigitalLogicState.Low;
            Outputs[bit] = level;
            if (!Pin(CS))
            {
                // CS low ends any command
                received = -1;
                driving = false;
            }
            else if (rising)
                Clock();
        }

        private void Clock()
        {
            if (driving)
                shifter <<= 1;
            else if (received < 0)
            {
                // leading zeros are ignored until the start bit
                if (Pin(DI))
                {
                    received = 0;
                    command = 0;
                }
            }
            else if (received < 8)
            {
                command = command << 1 | (Pin(DI) ? 1 : 0);
                if (++received == 8 && command >> 6 == 2)
                {
                    // READ: the word at address a holds characters a and a+1, high byte first
                    int a = command & 0x3F;
                    shifter = Eeprom[a] << 8 | (a < 63 ? Eeprom[a + 1] : 0);
                    driving = true;
                }
            }
        }
    }
}
