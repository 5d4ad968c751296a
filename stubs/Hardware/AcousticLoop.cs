// Stand-in of the REM acoustic loop (the REM hardware's loudspeaker, the ear and the reference and probe
// microphones, which can't be had here): a test signal, an FFT control, and a measurement that streams spectra
// at the signal's level plus a path gain while the signal plays, at a noise floor otherwise.
using System;
using System.Linq;
using System.Threading;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Seldavex.MvvmTools.Helpers.Implementations;

namespace Stubs.Hardware
{
    public class StubTestSignal : PropertyChangeHelper, ITestSignal
    {
        private double m_level;
        private bool m_isCalibrating;
        private bool m_isPlaying;
        private SignalType m_signalType;

        public double Level { get => m_level; set => SetProperty(value, ref m_level); }
        public double MinLevel { get; set; }
        public double MaxLevel { get; set; } = 100;
        public double Latency { get; set; } = 30;
        public bool CanCalibrate { get; set; }
        public bool IsCalibrating { get => m_isCalibrating; set => SetProperty(value, ref m_isCalibrating); }
        public bool IsPlaying { get => m_isPlaying; set => SetProperty(value, ref m_isPlaying); }
        public SignalType SignalType { get => m_signalType; set => SetProperty(value, ref m_signalType); }
    }

    public class StubFftControl : IFftControl
    {
        public StubFftControl(IHardware hardware)
        {
            Hardware = hardware;
        }

        public double Latency { get; set; } = 30;
        public IHardware Hardware { get; }
        public double TransformsPerSecond { get; set; } = 16;
    }

    public class StubMeasurement : IMeasurement, IDisposable
    {
        private static readonly int[] c_frequencies = { 125, 250, 500, 1000, 2000, 4000, 8000 };
        private readonly ITestSignal m_signal;
        private readonly IFftControl m_fftControl;
        private Timer m_timer;

        public StubMeasurement(ITestSignal signal, IFftControl fftControl)
        {
            m_signal = signal;
            m_fftControl = fftControl;
        }

        public event Action<Earside, ProbePoint[]> NewDataAvailable;

        /// <summary>dB from the signal level to the reference microphone.</summary>
        public double PathGain { get; set; }

        /// <summary>dB from the reference to the probe microphone.</summary>
        public double ProbeGain { get; set; }

        public double NoiseFloor { get; set; } = 30;

        /// <summary>Streams one spectrum per transform.</summary>
        public void Start()
        {
            var period = (int)(1000 / m_fftControl.TransformsPerSecond);
            m_timer = new Timer(state => Transform(), null, period, period);
        }

        public void Dispose()
        {
            m_timer?.Dispose();
        }

        private void Transform()
        {
            var total = m_signal.IsPlaying
                ? 10 * Math.Log10(Math.Pow(10, (m_signal.Level + PathGain) / 10) + Math.Pow(10, NoiseFloor / 10))
                : NoiseFloor;
            var band = total - 10 * Math.Log10(c_frequencies.Length);
            NewDataAvailable?.Invoke(Earside.Left, c_frequencies.Select(f => new ProbePoint(f, band, band + ProbeGain)).ToArray());
        }
    }
}
