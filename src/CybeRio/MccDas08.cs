namespace CybeRio
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Diagnostics;
    using MccDaq;

    public class MccDas08 : IEvtara200
    {
        #region DAS08 properties

        private MccBoard myBoard;
        private int CSBit = 3;          // EEPROM chip select.  output pin address
        private int SKBit = 0;          // EEPROM clock.  output pin address
        private int DIBit = 2;          // EEPROM data-in.  output pin address
        private int DOBit = 2;          // EEPROM data-out.  input pin address
        private int MotorBit = 1;       // Motor relay control.  output pin address
        private int LEDBit = 2;         // Status LED.  output pin address
        private int BuzzerBit = 0;      // Buzzer.  output pin address
        private int refBit = 0;         // Reflective sensor.  input pin address
        private int buttonBit = 1;      // Pushbutton input.  input pin address
        private int dosimeterBit = 2;   // Dosimeter sensor.  input pin address

        private DigitalLogicState refState;
        private DigitalLogicState buttonState;
        private DigitalLogicState dosimeterState;

        private int AdcChannel = 0; // DAS08 board ADC channel.  input pin address
        #endregion
        // DAS08 to 200 port mapping
        // EVTARA-PD will be removed from hardware

        // EVTARA-EEPROM-DI EVTARA-EEPROM-DO EVTARA-REFLECT EVTARA-200BTN EVTARA-BUZZER EVTARA-MOTOR EVTARA-LED EVTARA-200PSD
        // DAS08-D2             -              -          D1          D0       D2       D1        D0
        // Header Pin           -              -           7          1       19       17        15

        // EVTARA-PSD DAS08-D3 Header Pin 9

        private Thread datastream;

        public MccDas08()
        {
            // The board has to be picked before the EEPROM is read, because every pin access goes
            // through myBoard. If no DAS08 is found, the empty list makes ChooseBoard throw
            // ArgumentOutOfRangeException.
            List<MccBoard> myDas08Boards = FindAllDas08Boards();
            myBoard = ChooseBoard(myDas08Boards);

            string eeprom = readEEPROM();
            parseEeprom(eeprom);
            setBit(CSBit);
        }

        ~MccDas08()
        {
            RunMotor(false);
            clearBit(LEDBit);
            clearBit(BuzzerBit);
            clearBit(CSBit);
        }

        private void parseEeprom(string eeprom)
        {
            // Fixed-width layout: chars 0-5 are the model, 6-9 the serial, 10-12 the gain, then
            // three 3-digit wavelengths at 13, 16 and 19. Non-numeric text in those fields makes
            // Convert throw FormatException.
            Model = eeprom.Substring(0, 6);
            SN = eeprom.Substring(6, 4);
            Gain = Convert.ToDouble(eeprom.Substring(10, 3));
            WL1 = Convert.ToInt32(eeprom.Substring(13, 3));
            WL2 = Convert.ToInt32(eeprom.Substring(16, 3));
            WL3 = Convert.ToInt32(eeprom.Substring(19, 3));
        }

        /// <summary>
        /// Try to find all of the DAS08 boards available
        /// </summary>
        /// <returns></returns>
        private List<MccBoard> FindAllDas08Boards()
        {
            List<MccBoard> myDas08Boards = new List<MccBoard>();

            // find all DAS08's
            for (int i = 0; i <= GlobalConfig.NumBoards; i++)
            {
                // The field is assigned as each board is probed, and the constructor then replaces
                // it with the chosen board.
                myBoard = new MccBoard(i);
                int BoardType;

                // get the board type for the current board, put it in BoardType
                myBoard.BoardConfig.GetBoardType(out BoardType);

                // returns a string hash of the class if not a DAS08
                // returns DAS08-PGx if valid board type
                if (myBoard.BoardName.Contains(@"DAS08"))
                {
                    myDas08Boards.Add(myBoard);
                }
            }
            return myDas08Boards;
        }

        private MccBoard ChooseBoard(List<MccBoard> myDas08Boards)
        {
            // return the first one in the list.
            return myDas08Boards[0];
        }



        #region EVTARA_200 commands

        public event EventHandler<short> AdcCompleted;
        public event EventHandler<bool> WheelAtMarkChanged;
        public event EventHandler<bool> ButtonPushedChanged;
        public event EventHandler<bool> DosimeterPresentChanged;
        public event EventHandler<double> AdcVoltageCompleted;
        public string Model { get; set; }
        public string SN { get; set; }
        public double Gain { get; set; }
        public int WL1 { get; set; }
        public int WL2 { get; set; }
        public int WL3 { get; set; }
        private string Read200Eeprom()
        {
            return readEEPROM();
        }

        private void bumpSK()
        {
            // make a clock tick
            setBit(SKBit);
            clearBit(SKBit);
        }

        private void sendByte(byte data)
        {
            //	EEPROM serial data sender.
            byte mask;
            mask = 0x80;  // bit mask starts at MSB 

            clearBit(SKBit);   // assure SK is low

            // Example: 0xA5 goes out as 1,0,1,0,0,1,0,1.
            for (int i = 0; i < 8; i++)     //  8 bits per byte, MSB-first
            {
                if ((mask & data) != 0)     // send a '1'
                    setBit(DIBit);
                else
                    {	                        // sending a '0'
                    clearBit(DIBit);
                    }

                bumpSK();   // bump the SK line

                mask >>= 1;     // shift the mask to look at the next bit
            }

            // DI is left low after the last bit.
            clearBit(DIBit);

            return;     // end of sendByte()
        }
        private void sendOpcode(byte code)
        {
            // EEPROM operation command sender

            // Write enable is: 1 0 0 1 1 x x x
            // Write disable is 1 0 0 0 0 x x x

            // Test is: 1 1 1 1 1 1 1 1
            // Clear is 1 1 1 0 0 0 0 0

            // NOTE: CS is left high so that serial communication can begin. 
            //		The calling routine MUST lower CS when communication is complete!!!

            setBit(CSBit);    // raise CS for new command

            // A 0 and then a 1 go out ahead of the 8-bit code, so each command takes 10 clocks.
            clearBit(DIBit);  // clear bit D1
            bumpSK();     // bump SK bit

            setBit(DIBit);    // set bit D0
            bumpSK();     // bump SK bit

            sendByte(code);       // send the command

            return;       // end of sendOpcode
        }


        private byte getByte()
        {
            // read byte from EEPROM

            byte temp = 0;

            //
            // Read the value.  Bits are all read MSB-first.
            //
            for (int i = 0; i < 8; i++)
            {
                // The clock pulse comes before each sample, so every bit is read after its own SK
                // tick.
                bumpSK(); // move to the bit

                temp <<= 1;     // shift the existing bits one place to the left

                // read bit value
                if (getBit(DOBit))
                    temp++;   // bit was a '1'
                              // bit was a '0', do nothing
            }

            return temp;
        }

        private void readEEPROMreg(int reg, out byte hi, out byte lo)
        {
            //  Read data from EEPROM register

            byte code;

            // The read opcode is 0x80 plus the register, so reg must stay within 0 to 63; 0x80 +
            // 63 = 0xBF still fits in a byte.
            code = Convert.ToByte(0x80 + reg);

            clearBit(CSBit);    // pull CS down
            clearBit(DIBit);    // assure DI low

            clearBit(SKBit);    // assure SK low

            sendOpcode(code);   // send the code (CS left high for getByte() below

            hi = getByte();     // read the MSB data byte
            lo = getByte();     // read the LSB data byte

            clearBit(CSBit);    // pull CS low to end command
        }

        private string readEEPROM()
        {
            // read the contents of the E2PROM

            char[] rv = new char[64];   // definition for the return value

            setBit(CSBit);      // pull CS high to start command

            byte hi, lo;

            // Each call returns two bytes, so 32 reads fill the 64 chars. The even reg value is
            // also the address that is sent.
            for (int reg = 0; reg < 64; reg += 2)  // step through the 64 registers, TWO at a time
            {
                readEEPROMreg(reg, out hi, out lo);  // read the current register

                setBit(SKBit);   // set up for next register

                // Each byte becomes one char with a code from 0 to 255, matching what EEPROMWrite
                // expects to store.
                rv[reg] = Convert.ToChar(hi);
                rv[reg + 1] = Convert.ToChar(lo);
            }

            clearBit(CSBit);   // end the command
            setBit(DIBit);     // assure DI is always high
            setBit(SKBit);     // assure SK is always high

            return new string(rv);     // end of readEEPROM()
        }

        private void writeEEPROMreg(int reg, byte val1, byte val2)
        {
            // write to an E2PROM register (will also read the register, discarding the return

            clearBit(CSBit);    // pull down CS to operate on malformed opcodes
            clearBit(DIBit);    // assure DI is low
            clearBit(SKBit);    // assure SK is low

            byte code;

            //Write enable is: 1 0 0 1 1 x x x
            //Write disable is 1 0 0 0 0 x x x

            //Test is: 1 1 1 1 1 1 1 1
            //Clear is 1 1 1 0 0 0 0 0

            code = 0x30;    // send write enable
            sendOpcode(code);

            clearBit(CSBit);   // pull down CS

            // The delay below was implemented to resolve an intermittent issue when programming the EVTARA-EEPROM-DO
            // It was never needed on the EEPROM-DI (A/B coded)
            Thread.Sleep(1);    // this delay works between CS high and CS low right after the write enable - not sure why

            // reg must stay below 64, because 0xC0 + 64 = 256 makes Convert.ToByte throw
            // OverflowException.
            code = Convert.ToByte(0xc0 + reg);  // combine the register address with the Clear code - yes the start bit is clear and the read portion is high
            sendOpcode(code);       // will send the instruction (including the start bit)

            eepromSelfDelay();       // wait for the operation to finish

            code = Convert.ToByte(0x40 + reg);  // combine the register address with the Clear code - due to the RDY/BUSY timing constraints we start the write here with the start bit low
            sendOpcode(code);       // will send the instruction (including the start bit)

            sendByte(val1);     // send MSB
            sendByte(val2);     // send LSB

            eepromSelfDelay();       // wait for the operation to finish

            code = 0x00;        // send write disable
            sendOpcode(code);

            clearBit(CSBit);   // pull down CS
        }

        private void eepromSelfDelay()
        {
            // Pulses CS until DO reads active (line Low). There is no timeout, so a chip that
            // never reports ready blocks the caller indefinitely.
            do
            {
                clearBit(CSBit);
                setBit(CSBit);
            } while (!getBit(DOBit));

            clearBit(CSBit);
        }

        private void EEPROMWrite(string s)
        {
            //	Write a string to E2PROM

            byte val1;
            byte val2;

            for (int i = 0; i < 64; i += 2)    // step through the twice in the loop
            {
                // s needs at least 64 characters, and each one must be below 256 or Convert.ToByte
                // throws. Pairs go to even addresses, the same layout readEEPROM reads back.
                val1 = Convert.ToByte(Convert.ToChar(s.Substring(i, 1)));
                val2 = Convert.ToByte(Convert.ToChar(s.Substring(i + 1, 1)));

                // write the two system configuration values to the EEPROM
                // this operation does a DESTRUCTIVE read and write to the EEPROM at a given address
                writeEEPROMreg(i, val1, val2);
            }

            clearBit(CSBit);       // pull CS low on return
            setBit(DIBit);         // assure DI and SK are always left high
            setBit(SKBit);

            return;         // end of EEPROMWrite()
        }

        private void streamData()
        {
            short val;

            // Runs until the thread ends. All events are raised on this background thread, so
            // handlers that touch UI must marshal the call themselves.
            while (true)
            {
                // read data from board AI channel and store in val
                myBoard.AIn(AdcChannel, Range.Bip5Volts, out val);

                AdcCompleted?.Invoke(this, val);
                // Assumes 12-bit counts 0..4095 across ±5 V, which is 409.5 counts per volt: 0
                // gives -5.0 V, 2048 gives about 0.0012 V, 4095 gives 5.0 V.
                AdcVoltageCompleted?.Invoke(this, (val / 409.5 - 5.0));

                checkButtonState();
                checkDosimeterPresentState();
                checkWheelAtMarkState();
            }
        }

        private void checkWheelAtMarkState()
        {
            myBoard.DBitIn(DigitalPortType.AuxPort, refBit, out DigitalLogicState reflective);
            // Only transitions raise the event. The first poll fires only if the pin differs from
            // the field's default value.
            if (reflective != refState)
            {
                WheelAtMarkChanged?.Invoke(this, reflective == DigitalLogicState.High);
                refState = reflective;
            }
        }

        private void checkButtonState()
        {
            myBoard.DBitIn(DigitalPortType.AuxPort, buttonBit, out DigitalLogicState button);
            if (button != buttonState)
            {
                ButtonPushedChanged?.Invoke(this, button == DigitalLogicState.High);
                buttonState = button;
            }

        }
        private void checkDosimeterPresentState()
        {
            myBoard.DBitIn(DigitalPortType.AuxPort, dosimeterBit, out DigitalLogicState dosimeter);
            if (dosimeter != dosimeterState)
            {
                DosimeterPresentChanged?.Invoke(this, dosimeter == DigitalLogicState.High);
                dosimeterState = dosimeter;
            }
        }

        #region Internal Hardware functions

        /// <summary>
        /// Pins are active-low here: setBit drives Low, clearBit drives High, and getBit reports
        /// true for Low.
        /// </summary>
        private void setBit(int bit)
        {
            // set hardware pin to active
            // note that this command negates the daq command
            myBoard.DBitOut(DigitalPortType.AuxPort, bit, DigitalLogicState.Low);
        }

        private void clearBit(int bit)
        {
            // clear the hardware pin 
            //note that this command negates the daq command
            myBoard.DBitOut(DigitalPortType.AuxPort, bit, DigitalLogicState.High);
        }

        private bool getBit(int bit)
        {
            // determine the state of a given bit on the DAS08 board

            myBoard.DBitIn(DigitalPortType.AuxPort, bit, out DigitalLogicState value);

            // logic positive to bitIN command
            // return value
            if (value == DigitalLogicState.Low)
                return true;
            else
                return false;
        }

        #endregion

        /// <summary>
        /// Use the onboard LED to perform a status indication
        /// </summary>
        public void FlashLed()
        {
            setBit(LEDBit);
            // Blocks the calling thread for 50 ms.
            Task.Delay(50).Wait();
            clearBit(LEDBit);
        }
        /// <summary>
        /// Use the onboard buzzer to provide limited feedback, if needed.
        /// </summary>
        public void Beep()
        {
            setBit(BuzzerBit);
            Task.Delay(50).Wait();
            clearBit(BuzzerBit);
        }
        public void RunMotor(bool run)
        {
            // The motor relay runs when its pin is driven High, the opposite of the LED and buzzer
            // pins.
            if (run)
                clearBit(MotorBit);
            else
                setBit(MotorBit);
        }
        public void Start()
        {
            RunMotor(true);
            setBit(CSBit);

            datastream = new Thread(streamData);
            // A background thread does not keep the process alive on exit.
            datastream.IsBackground = true;
            datastream.Start();
        }
        public void Stop()
        {
            datastream.Abort();
            RunMotor(false);
        }
        #endregion
        public List<Tuple<long, int, int>> RawData(int count)
        {
            List<Tuple<long, int, int>> angleList = new List<Tuple<long, int, int>>(count);            
            Stopwatch time = new Stopwatch();

            // The motor is still running when this returns; RunMotor(false) halts it.
            RunMotor(true);
            Thread.Sleep(50);
            time.Start();
            int signal = 0;
            for (int i = 0; i < count; i++)
            {
                signal = 0;
                // Sums 8 samples and then divides with integer truncation, so a sum of 8190 gives
                // 1023.
                for (int j = 0; j < 8; j++)
                {
                    myBoard.AIn(AdcChannel, Range.Bip5Volts, out short value);
                    signal += value;
                }
                myBoard.DBitIn(DigitalPortType.AuxPort, refBit, out DigitalLogicState reflective);
                // The wheel mark is encoded as 1 for High and 2 otherwise. Time is milliseconds
                // since sampling began, after the 50 ms spin-up.
                angleList.Add(new Tuple<long, int, int>(time.ElapsedMilliseconds, signal/8, reflective == DigitalLogicState.High ? 1 : 2));
            }            
            return angleList;
        }
    }
}
