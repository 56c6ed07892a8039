/*
 * Checks MccDas08 against simulated boards. Each test gets a fresh table with a non-DAS08 board at
 * number 0 and the instrument's DAS08 at number 1. That DAS08 has fixed EEPROM text and a constant
 * 3276-count signal. The tests cover identification, the failure with no DAS08, event streaming
 * between Start and Stop, the motor, LED and buzzer outputs, and RawData's averaging and mark
 * tags.
 */
namespace CybeRio.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using MccDaq;
    using Xunit;

    // The simulated boards are shared state: these tests stay in one class, which xunit runs serially
    public class MccDas08Tests
    {
        private const int Timeout = 5000;
        private readonly SimulatedBoard board;

        /// <summary>
        /// xunit builds a new instance for each test, so this clears whatever an earlier test left
        /// in the shared static table.
        /// </summary>
        public MccDas08Tests()
        {
            // a board of another model at number 0, the EVTARA-200's DAS08 at number 1
            SimulatedBoard.Installed.Clear();
            SimulatedBoard.Installed[0] = new SimulatedBoard { Name = "PCI-DIO24" };
            board = new SimulatedBoard { Eeprom = "EVT200A1232.5405546633".PadRight(64), Signal = () => 3276 };
            SimulatedBoard.Installed[1] = board;
        }

        [Fact]
        public void IdentifiesTheInstrumentFromItsEeprom()
        {
            MccDas08 das08 = new MccDas08();

            // The expected fields are consecutive slices of the EEPROM text: EVT200, A123, 2.5,
            // then 405, 546 and 633.
            Assert.Equal("EVT200", das08.Model);
            Assert.Equal("A123", das08.SN);
            Assert.Equal(2.5, das08.Gain);
            Assert.Equal(new[] { 405, 546, 633 }, new[] { das08.WL1, das08.WL2, das08.WL3 });
        }

        [Fact]
        public void ConstructionFailsWithoutDas08()
        {
            // Only the PCI-DIO24 at number 0 remains, and the constructor must throw rather than
            // use it.
            SimulatedBoard.Installed.Remove(1);

            Assert.Throws<ArgumentOutOfRangeException>(() => new MccDas08());
        }

        [Fact]
        public void StartStreamsReadingsAndInputChanges()
        {
            IEvtara200 evtara = new MccDas08();
            short counts = 0;
            double volts = 0;
            List<string> changes = new List<string>();
            evtara.AdcCompleted += (sender, value) => counts = value;
            evtara.AdcVoltageCompleted += (sender, value) => volts = value;
            evtara.WheelAtMarkChanged += (sender, value) => { lock (changes) changes.Add("mark " + value); };
            evtara.ButtonPushedChanged += (sender, value) => { lock (changes) changes.Add("button " + value); };
            evtara.DosimeterPresentChanged += (sender, value) => { lock (changes) changes.Add("dosimeter " + value); };

            evtara.Start();
            try
            {
                // Start is expected to switch the motor output on at once, before any event
                // arrives.
                Assert.Equal(DigitalLogicState.High, board.Outputs[1]);
                // 3276 of 4095 counts across the 10 V span of Bip5Volts is 8.0 V above -5 V, which
                // gives 3.0 V.
                Assert.True(SpinWait.SpinUntil(() => counts == 3276 && volts == 3.0, Timeout));
                foreach (int input in new[] { 0, 1, 2 })
                {
                    foreach (DigitalLogicState level in new[] { DigitalLogicState.High, DigitalLogicState.Low })
                    {
                        // Each level is set only after the previous change has been seen, so the
                        // events arrive in a known order.
                        int seen = changes.Count;
                        board.Inputs[input] = level;
                        Assert.True(SpinWait.SpinUntil(() => changes.Count > seen, Timeout));
                    }
                }
                // a level that holds fires nothing more
                Thread.Sleep(50);
                // Exact equality shows each edge fired once and the unchanged inputs fired
                // nothing.
                lock (changes)
                    Assert.Equal(new[] { "mark True", "mark False", "button True", "button False", "dosimeter True", "dosimeter False" }, changes);
            }
            finally
            {
                evtara.Stop();
            }
        }

        [Fact]
        public void StopEndsEventsAndMotor()
        {
            IEvtara200 evtara = new MccDas08();
            int events = 0;
            evtara.AdcCompleted += (sender, value) => Interlocked.Increment(ref events);
            evtara.Start();
            Assert.True(SpinWait.SpinUntil(() => events > 0, Timeout));

            evtara.Stop();
            // The first sleep lets any reading already under way land; the count must then hold
            // through the second sleep.
            Thread.Sleep(100);
            int stopped = events;
            Thread.Sleep(100);

            Assert.Equal(stopped, events);
            // Stop is expected to turn the motor output off.
            Assert.Equal(DigitalLogicState.Low, board.Outputs[1]);
        }

        [Fact]
        public void RunMotorDrivesOutput1()
        {
            IEvtara200 evtara = new MccDas08();

            evtara.RunMotor(true);
            Assert.Equal(DigitalLogicState.High, board.Outputs[1]);
            evtara.RunMotor(false);
            Assert.Equal(DigitalLogicState.Low, board.Outputs[1]);
        }

        [Fact]
        public void FlashLedAndBeepPulseTheirOutputsLow()
        {
            IEvtara200 evtara = new MccDas08();

            AssertLowDuringCall(evtara.FlashLed, 2);
            AssertLowDuringCall(evtara.Beep, 0);
        }

        private void AssertLowDuringCall(Action call, int output)
        {
            // the first call leaves the output High, the second is watched while it runs
            call();
            Assert.Equal(DigitalLogicState.High, board.Outputs[output]);
            // The pulse is Low only while the call runs, so the call is watched from another task.
            Task running = Task.Run(call);
            Assert.True(SpinWait.SpinUntil(() => board.Outputs[output] == DigitalLogicState.Low, Timeout));
            running.Wait();
            Assert.Equal(DigitalLogicState.High, board.Outputs[output]);
        }

        [Fact]
        public void RawDataAveragesEightReadsAndTagsTheMark()
        {
            MccDas08 das08 = new MccDas08();
            int reads = 0;
            // Set after construction so that reads made by the constructor do not shift the count;
            // the values run 1, 2, 3, and so on.
            board.Signal = () =>
            {
                // the wheel reaches the mark after the first row
                board.Inputs[0] = reads >= 8 ? DigitalLogicState.High : DigitalLogicState.Low;
                return (short)++reads;
            };

            List<Tuple<long, int, int>> rows = das08.RawData(3);

            // These are integer means of eight reads: 1..8 sum to 36, and 36 / 8 = 4; 9..16 give
            // 100 / 8 = 12; 17..24 give 164 / 8 = 20.
            Assert.Equal(new[] { 4, 12, 20 }, rows.Select(row => row.Item2));
            // The first row is read while the mark input is Low and is tagged 2; later rows see it
            // High and are tagged 1.
            Assert.Equal(new[] { 2, 1, 1 }, rows.Select(row => row.Item3));
            Assert.True(rows[0].Item1 <= rows[1].Item1 && rows[1].Item1 <= rows[2].Item1);
            // RawData is expected to leave the motor output High.
            Assert.Equal(DigitalLogicState.High, board.Outputs[1]);
        }
    }
}
