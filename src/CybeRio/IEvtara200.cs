/*
 * Contract for a device that exposes model, serial number, gain and three integer settings, raises
 * events carrying ADC values and boolean input states, and offers calls to drive a motor, LED and
 * buzzer and to start and stop.
 */
using System;

namespace CybeRio
{
    public interface IEvtara200
    {
        string Model { get; set; }
        string SN { get; set; }

        double Gain { get; set; }
        int WL1 { get; set; }
        int WL2 { get; set; }
        int WL3 { get; set; }

        event EventHandler<short> AdcCompleted;
        event EventHandler<double> AdcVoltageCompleted;
        event EventHandler<bool> WheelAtMarkChanged;
        event EventHandler<bool> ButtonPushedChanged;
        event EventHandler<bool> DosimeterPresentChanged;

        void RunMotor(bool run);

        void FlashLed();

        void Beep();

        void Start();

        void Stop();
    }
}
