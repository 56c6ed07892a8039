/*
 * Runs an EVTARA-200 on a simulated DAS08 from the command line. The first argument fills the
 * EEPROM, and the remaining numbers are the ADC counts the board returns in turn. It prints the
 * identification, pulses the LED and buzzer, and subscribes to reading and input-change events. It
 * then starts streaming, toggles three inputs, stops, and prints five RawData rows.
 */
namespace CybeRio.Example
{
    using System;
    using System.Linq;
    using System.Threading;
    using MccDaq;

    // Drives an EVTARA-200 through MccDas08: dotnet run --project example -- <EEPROM text> <counts>...
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The simulated DAS08 and its instrument: a real board needs none of these lines
            short[] counts = args.Skip(1).Select(short.Parse).ToArray();
            int reads = 0;
            // Padded to 64 characters because the simulated EEPROM is indexed up to character 63.
            // Signal cycles through the counts, so arguments 100 200 give reads of 100, 200, 100,
            // and so on.
            SimulatedBoard board = new SimulatedBoard { Eeprom = args[0].PadRight(64), Signal = () => counts[reads++ % counts.Length] };
            SimulatedBoard.Installed[0] = board;

            MccDas08 das08 = new MccDas08();
            IEvtara200 evtara = das08;
            Console.WriteLine("Model {0}, SN {1}, Gain {2}, WL1 {3}, WL2 {4}, WL3 {5}", evtara.Model, evtara.SN, evtara.Gain, evtara.WL1, evtara.WL2, evtara.WL3);

            evtara.FlashLed();
            evtara.Beep();

            // Readings keep firing after Start, so these flags print only the first of each kind.
            bool adcShown = false, voltageShown = false;
            evtara.AdcCompleted += (sender, value) =>
            {
                if (!adcShown)
                    Console.WriteLine("First ADC reading: {0} counts", value);
                adcShown = true;
            };
            evtara.AdcVoltageCompleted += (sender, value) =>
            {
                if (!voltageShown)
                    Console.WriteLine("First ADC reading: {0:F3} V", value);
                voltageShown = true;
            };
            evtara.ButtonPushedChanged += (sender, pushed) => Console.WriteLine("Button pushed: {0}", pushed);
            evtara.DosimeterPresentChanged += (sender, present) => Console.WriteLine("Dosimeter present: {0}", present);
            evtara.WheelAtMarkChanged += (sender, atMark) => Console.WriteLine("Wheel at mark: {0}", atMark);

            evtara.Start();
            Thread.Sleep(100);
            // push the button, insert the dosimeter, turn the wheel past its mark, then back
            foreach (int input in new[] { 1, 2, 0 })
            {
                board.Inputs[input] = DigitalLogicState.High;
                Thread.Sleep(100);
                board.Inputs[input] = DigitalLogicState.Low;
                Thread.Sleep(100);
            }
            evtara.Stop();

            // RawData belongs to the class rather than the interface. Each row holds a time, a
            // signal that the tests show is the integer mean of eight reads, and a mark tag.
            foreach (Tuple<long, int, int> row in das08.RawData(5))
                Console.WriteLine("RawData: {0} ms, signal {1}, mark {2}", row.Item1, row.Item2, row.Item3);
        }
    }
}
