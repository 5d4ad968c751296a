/*
 * Derives a reference-response calibration by comparing the probe microphone spectrum with SPL
 * meter readings taken at the same time. Activate sets the core up for noise measurement,
 * subscribes to its stable-data event and creates the averager, so it must run before Start, whose
 * Reset uses that averager. Start connects the meter, starts its streaming and starts the core.
 * Each stable-data callback for the reference ear turns the meter's corrected, averaged spectrum
 * and the probe's input spectrum into per-frequency differences in Calibration, and stops on its
 * own once the result is ready and enough frames have been averaged. Deactivate stops the run and
 * restores the core's earlier state.
 */
using Seldavex.MvvmTools.Helpers.Implementations;
using Common.Interfaces.Core;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Common.SuiteTools;
using System;
using System.Linq;
using Common.Data.Helpers.Calc;

namespace Cores.Core.RemHit
{
	/// <summary>
	/// Calibrates the microphone reference response using SPL meter measurements.
	/// </summary>
	public class ReferenceResponseCalibrator : PropertyChangeHelper
	{
		private ISplMeter m_splMeter;
		private readonly IRemHitCore m_core;

		private bool m_isCalibrating;
		private bool m_isCalibrated;
		private GainPointDbAverager m_averager;
		private GainPoint[] m_calibration;
		private GainPoint[] m_liveCalibration;
		private GainPoint[] m_splPoints;
		private GainPoint[] m_micPoints;
		private bool m_msc;
		private const double c_TargetLevel = 75.0;
		private const double c_LevelTolerance = 5.0;
		private const double c_AveragingSeconds = 2;
		private GainPoint[] m_micCorrections;
		private bool m_savedOpenFitState;
		private int m_minFrequency = 125;
		private int m_maxFrequency = 16000;

		public ISplMeter SplMeter
		{
			get { return m_splMeter; }
			set
			{
				if (SetProperty(value, ref m_splMeter, nameof(SplMeter)) && m_splMeter != null)
				{
					try
					{
						// A null manager or a null load result both leave the corrections null,
						// which triggers the warning below; processing then goes on without
						// corrections.
						m_micCorrections = SuiteProps.Resolve<ISplMeterManager>()?.LoadMicrophoneResponse(m_splMeter.Name)?.Select(pair => new GainPoint(pair.Key, pair.Value)).ToArray();
						if (m_micCorrections == null)
							SuiteProps.WarningMessageBox($"Cannot load SPL Meter Microphone Corrections file {m_splMeter.Name}.dat");
					}
					catch (Exception ex)
					{
						SuiteProps.WarningMessageBox($"Error when loading SPL meter microphone corrections:\n\n{ex.Message}");
					}
				}

			}
		}

		public IRemHitCore RemHitCore { get { return m_core; } }

		private ILevelRegulator LevelRegulator { get { return m_core.LevelRegulator; } }
		private IHardware Hardware { get { return m_core.Hardware; } }

		public ReferenceResponseCalibrator(IRemHitCore core, ISplMeter splMeter = null)
		{
			m_core = core;
			if (splMeter != null)
				SplMeter = splMeter;
		}

		public void Activate()
		{
			RemHitCore.ResetState();
			LevelRegulator.TargetLevel = c_TargetLevel;
			LevelRegulator.Tolerance = c_LevelTolerance;
			RemHitCore.TestSignal.SignalType = SignalType.Noise;
			m_savedOpenFitState = RemHitCore.OpenFitControl.IsActive;
			RemHitCore.OpenFitControl.IsActive = false;
			// A maximum frequency of zero falls back to 16000.
			RemHitCore.MaxFrequency = m_maxFrequency == 0 ? 16000: m_maxFrequency;
			RemHitCore.OctaveBands = 3;
			RemHitCore.AveragingMode = AveragingMode.Fractional;
			RemHitCore.AveragingTime = c_AveragingSeconds;
			RemHitCore.MeasurementTime = c_AveragingSeconds;
			// Removing the handler before adding it keeps repeated Activate calls from subscribing
			// twice.
			RemHitCore.OnStableData -= OnStableDataAvailable;
			RemHitCore.OnStableData += OnStableDataAvailable;
			var remHitCore = m_core as RemHitCore;
			if (remHitCore != null)
			{
				foreach (var measurement in remHitCore.CalibratorMeasurement)
					measurement.Mode = CalibratorMeasurement.CalibratorMode.CalibrateReferenceResponse;
			}
			m_averager = new GainPointDbAverager(Calc.GetAveragingAlpha(1, 1 / (double)RemHitCore.SamplesPerSecond, 0.99));
		}

		public void Deactivate()
		{
			// Stop runs before unsubscribing so the core is halted while the handler is still
			// attached; the open-fit state saved in Activate is restored below.
			Stop();
			RemHitCore.OnStableData -= OnStableDataAvailable;
			RemHitCore.ResetState();
			var remHitCore = m_core as RemHitCore;
			if (remHitCore != null)
			{
				foreach (var measurement in remHitCore.CalibratorMeasurement)
					measurement.Mode = CalibratorMeasurement.CalibratorMode.Normal;
			}
			RemHitCore.OpenFitControl.IsActive = m_savedOpenFitState;
			m_averager = null;
			SplMeter?.Disconnect();
			GC.Collect();
		}

		public void Start(Earside earside)
		{
			// Holding Ctrl when starting turns off the automatic stop in ProcessNewData.
			m_msc = KeyboardHelper.IsCtrlDown; 

			if (IsCalibrating)
				return;

			// A missing meter or one without streaming support fails here, before anything is
			// changed.
			if (SplMeter?.Streaming == null)
				throw new Exception("For reference calibration SPL meter must support data streaming.");

			try
			{
				// A failed connect only warns, but a failed streaming start below throws.
				if (!SplMeter.Connect())
					SuiteProps.WarningMessageBox("Cannot connect to SPL meter " + SplMeter.Name);
			}
			catch (Exception ex)
			{
				SuiteProps.WarningMessageBox(ex.Message);
			}

			IsCalibrated = false;
			RemHitCore.ProcessRms = true;
			RemHitCore.ActiveEarside = earside;
			RemHitCore.TestSignal.IsPlaying = true;
			LevelRegulator.Mode = LevelRegulatorMode.Locked;
			if (SplMeter == null || !SplMeter.Streaming.Start())
				throw new Exception("Cannot start SPL meter data streaming.");
			Reset();
			try
			{
				IsCalibrating = true;
				RemHitCore.Start(false, earside);
			}
			catch (Exception ex)
			{
				SuiteProps.WarningMessageBox(ex.Message);
			}
		}


		/// <summary>
		/// Live data is cleared but Calibration is kept; accept decides whether IsCalibrated is
		/// set.
		/// </summary>
		public void Stop(bool accept = false)
		{
			if (!IsCalibrating)
				return;
			IsCalibrating = false;
			RemHitCore.Stop(Earside.Both);
			SplMeter?.Streaming?.Stop();
			m_liveCalibration = null;
			SplPoints = null;
			MicPoints = null;
			IsCalibrated = accept;
		}

		public int MinFrequency
		{
			get { return m_minFrequency; }
			set { SetProperty(value, ref m_minFrequency, nameof(MinFrequency)); }
		}

		private void Reset()
		{
			m_liveCalibration = null;
			Calibration = null;
			m_averager.Reset();
		}

		private void OnStableDataAvailable(Earside earside, ProbePoint[] points)
		{
			ProcessNewData(earside, points);
		}

		private void ProcessNewData(Earside earside, ProbePoint[] probePoints)
		{

			// Only data for the reference ear is used.
			if (earside != RemHitCore.ReferenceEarside)
				return;

			var splMeterPoints = SplMeter?.Streaming?.GetData();
			if (splMeterPoints == null || splMeterPoints.Length == 0)
				return;
			// The range is inclusive at both ends and must hold at least one probe point.
			var micPoints = probePoints.Where(p => p.Frequency >= MinFrequency && !(p.Frequency > MaxFrequency)).Select(p => new GainPoint(p.Frequency, p.Input)).ToArray();
			// The meter slice is widened by one bin on each side so the mic band's edge
			// frequencies have meter points around them; with meter bins at 100, 125 and 160 Hz
			// and a lowest mic point of 125 Hz, i1 moves back to the 100 Hz bin.
			var i1 = Array.FindIndex(splMeterPoints, p => p.Item1 >= micPoints[0].Frequency);
			var i2 = Array.FindLastIndex(splMeterPoints, p => p.Item1 <= micPoints[micPoints.Length - 1].Frequency);
			if (i1 > 0) i1 -= 1;
			if (i2 < splMeterPoints.Length - 1)
				i2 += 1;
			var splPoints = splMeterPoints.Skip(i1).Take(i2 - i1 + 1).Select(p => new GainPoint(p.Item1, p.Item2)).ToArray();
			if (m_micCorrections != null)
			{
				for (int i = 0; i < splPoints.Length; i++)
				{
					var corr = Calc.FindPoint(m_micCorrections, splPoints[i].Frequency);
					if (corr != null)
						splPoints[i].Gain -= (double)corr;
				}
			}
			splPoints = m_averager.Average(splPoints).ToArray();

			// Both spectra are shifted to a zero mean over 500–4000 Hz, so only their shapes are
			// compared and absolute level differences cancel.
			Normalize(micPoints);
			Normalize(splPoints);
			
			if (m_liveCalibration == null)
			{
				// Allocated once per run; it takes its frequencies from the first frame's mic
				// points.
				m_liveCalibration = micPoints.ToArray();
				Array.ForEach(m_liveCalibration, c => c.Gain = 0);
			}
			for (int i = 0; i < micPoints.Length; i++)
			{
				var freq = micPoints[i].Frequency;
				var spl = Calc.FindPoint(splPoints, freq);
				// For example, a mic gain of +2 dB and a meter gain of -1 dB at 1 kHz give a
				// calibration of 3 dB.
				m_liveCalibration[i].Gain = micPoints[i].Gain - (double)spl;
			}
			// A fresh copy is published each frame, so listeners never hold the array being
			// rewritten.
			Calibration = m_liveCalibration.ToArray();
			SplPoints = splPoints;
			MicPoints = micPoints;
			// Stops only after the averager has taken more than three times its Number of frames.
			if (RemHitCore.IsResultReady && !m_msc && m_averager.Count > m_averager.Number * 3)
			{
				Stop(true);
			}
		}

		public GainPoint[] Calibration
		{
			get { return m_calibration; }
			// Unlike SetProperty, this raises the change notification on every assignment.
			set { m_calibration = value; OnPropertyChanged(nameof(Calibration)); }
		}

		public GainPoint[] SplPoints
		{
			get { return m_splPoints; }
			set { SetProperty(value, ref m_splPoints, nameof(SplPoints)); }
		}

		public GainPoint[] MicPoints
		{
			get { return m_micPoints; }
			set { m_micPoints = value; OnPropertyChanged(nameof(MicPoints)); }
		}

		public int MaxFrequency
		{
			get { return m_maxFrequency; }
			set { SetProperty(value, ref m_maxFrequency, nameof(MaxFrequency)); }
		}


		public bool IsCalibrating
		{
			get { return m_isCalibrating; }
			private set { SetProperty(value, ref m_isCalibrating, nameof(IsCalibrating)); }
		}
		public bool IsCalibrated
		{
			get { return m_isCalibrated; }
			private set { SetProperty(value, ref m_isCalibrated, nameof(IsCalibrated)); }
		}

		/// <summary>
		/// Zero bounds default to the first and last frequencies; the loop stops at the first point
		/// above maxFreq, so frequencies must be ascending. With no points in range the result is
		/// 0.0/0, which is NaN.
		/// </summary>
		private double CalcMean(GainPoint[] points, int minFreq = 0, int maxFreq = 0)
		{
			if (minFreq == 0)
				minFreq = points[0].Frequency;
			if (maxFreq == 0)
				maxFreq = points[points.Length - 1].Frequency;
			var count = 0;
			var sum = 0.0;
			for (int i = 0; i < points.Length; i++)
			{
				var pt = points[i];
				if (pt.Frequency > maxFreq)
					break;
				if (pt.Frequency >= minFreq)
				{
					sum += pt.Gain;
					count++;
				}
			}
			return sum / count;
		}

		private void Normalize(GainPoint[] points)
		{
			// With points at 400, 500, 1000, 4000 and 5000 Hz, only the three from 500 to 4000 Hz
			// are averaged.
			var avg = CalcMean(points, 500, 4000);
			for (int i = 0; i < points.Length; i++)
			{
				points[i].Gain -= avg;
			}
		}

		/// <summary>
		/// Calls to this method are left out of builds that do not define the CALTRACE symbol.
		/// </summary>
		[System.Diagnostics.Conditional("CALTRACE")]
		public static void Trace(string s)
		{
		}
	}
}
