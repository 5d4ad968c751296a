/*
 * Runs an inline speaker calibration in two phases driven by incoming frames. Start enables a
 * signal FFT whose frames, through OnNewSignalFft, build the Target: the test signal's known shape
 * or a two-second average of the measured signal. Once Target exists, each Calibrate call feeds
 * probe frames to InlineCalibrate, which bins them to the configured octave bands, waits for the
 * level regulator to settle, averages two seconds of input and runs the pre-adjustment once. The
 * regulator tolerance is widened during the run and restored on success or in Stop.
 */
using System;
using System.Linq;
using System.ComponentModel;
using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Core.Common;
using Common.Data.Helpers.Calc;
using Common.Interfaces.Enums;
using Seldavex.MvvmTools.Math;

namespace Cores.Core.RemHit
{
	public class InlineSpeakerCalibrator : SpeakerCalibrator, IInlineSpeakerCalibrator
	{
		/// <summary>
		/// Regulator tolerance used while calibrating; the previous value is kept in
		/// m_savedTolerance.
		/// </summary>
		const double c_LevelTolerance = 5;
		const int c_SignalAveragingSec = 2;
		const int c_InputAveragingSec = 2;

		readonly IFftMeasurement m_signalFftMeasurement;
		GainPoint[] m_signalResponse;
		GainPoint[] m_inputPoints;
		/// <summary>
		/// Frame counters compared against SamplesPerSecond times the averaging seconds; both are
		/// reset only in Start.
		/// </summary>
		int m_signalAverageCount;
		int m_inputAverageCount;
		double? m_savedTolerance;

		public InlineSpeakerCalibrator(IRemHitCore remCore, IFftMeasurement signalFftMeasurement)
			: base(remCore, CalibratorMode.Inline)
		{
			m_eqIndex = 1;
			m_signalFftMeasurement = signalFftMeasurement;
			Clear();
			if (m_signalFftMeasurement != null)
			{
				// The FFT follows the core's dispatcher, maximum frequency and octave bands here
				// and again in OnRemCorePropertyChanged when they change.
				m_signalFftMeasurement.Dispatcher = m_remCore.Dispatcher;
				m_signalFftMeasurement.MinFrequency = 125;
				m_signalFftMeasurement.MaxFrequency = m_remCore.MaxFrequency.Value;
				m_signalFftMeasurement.OctaveDivider = (int)m_remCore.OctaveBands.Value;
			}

			m_remCore.PropertyChanged += OnRemCorePropertyChanged;
		}

		public IFftMeasurement SignalFftMeasurement => m_signalFftMeasurement;

		public void Start()
		{
			m_signalAverageCount = m_inputAverageCount = 0;
			Target = null;

			// Removing before adding keeps a single subscription when Start is called repeatedly.
			m_signalFftMeasurement.NewDataAvailable -= OnNewSignalFft;
			m_signalFftMeasurement.NewDataAvailable += OnNewSignalFft;

			m_signalFftMeasurement.IsEnabled = true;
			m_signalFftMeasurement.Start();
			m_savedTolerance = LevelRegulator.Tolerance;
			LevelRegulator.Tolerance = c_LevelTolerance;
			
			StartInlineCalibration();
		}

		public void Stop()
		{
			IsCalibrating = false;

			if (m_signalFftMeasurement != null)
			{
				m_signalFftMeasurement.Stop();
				m_signalFftMeasurement.NewDataAvailable -= OnNewSignalFft;
				m_signalFftMeasurement.IsEnabled = false;
			}
			
			m_signalResponse = null;
			m_inputPoints = null;
			if (m_savedTolerance != null)
			{
				LevelRegulator.Tolerance = m_savedTolerance.Value;
				m_savedTolerance = null;
			}
		}

		SignalType TestSignalType => RemHitCore.TestSignal.SignalType;

		/// <summary>
		/// With no known shape the measured input level is averaged in dB with an alpha from a 2 s
		/// window at the frame period; with a known shape only the first frame is kept, to supply
		/// the frequencies. After SamplesPerSecond * 2 frames, 20 at 10 frames per second, the FFT
		/// is disabled and Target is set.
		/// </summary>
		void OnNewSignalFft(Earside earside, ProbePoint[] points)
		{
			var knownTarget = TestSignalType.SignalShape();
			if (knownTarget == null)
			{
				if (m_signalResponse == null)
				{
					m_signalResponse = points.Select(p => new GainPoint(p.Frequency, p.Input)).ToArray();
				}
				else
				{
					var alpha = Calc.GetAveragingAlpha(c_SignalAveragingSec, 1.0 / RemHitCore.SamplesPerSecond);
					for (int i = 0; i < points.Length; i++)
					{
						m_signalResponse[i].Gain = Calc.AverageDb(m_signalResponse[i].Gain, points[i].Input, alpha);
					}
				}
			}
			else if (m_signalResponse == null)
			{
				m_signalResponse = points.Select(p => new GainPoint(p.Frequency, p.Input)).ToArray();
			}

			if (++m_signalAverageCount >= RemHitCore.SamplesPerSecond * c_SignalAveragingSec)
			{
				m_signalFftMeasurement.IsEnabled = false;

				if (knownTarget != null)
				{
					Target = PrepareKnownTarget(knownTarget.Value);
				}
				else
				{
					Target = m_signalResponse;
				}
			}
		}

		/// <summary>
		/// Overwrites the gains of m_signalResponse in place with the shape interpolated on a log
		/// scale at each measured frequency. A non-flat shape also gains 3 dB per octave above the
		/// first frequency: with f0 at 125 Hz, 1000 Hz is three octaves up and gets 9 dB more.
		/// </summary>
		GainPoint[] PrepareKnownTarget((ValueTuple<int, double>[] shape, bool isFlat) knownTarget)
		{
			var interpolator = new LogInterpolator(
				knownTarget.shape.Select(p => p.Item1).ToArray(),
				knownTarget.shape.Select(p => p.Item2).ToArray());
			
			var points = m_signalResponse;
			for (int i = 0; i < points.Length; i++)
			{
				points[i].Gain = interpolator[points[i].Frequency];
			}

			if (!knownTarget.isFlat)
			{
				double f0 = points[0].Frequency;
				if (f0 == 0)
				{
					throw new Exception("Invalid frequency 0 in signal shape");
				}
				for (int i = 1; i < points.Length; i++)
				{
					points[i].Gain += 3 * Math.Log(points[i].Frequency / f0, 2);
				}
			}

			return points;
		}

		/// <summary>
		/// Returns false until the signal phase has produced Target; any exception stops the
		/// calibrator and returns false.
		/// </summary>
		public bool Calibrate(ProbePoint[] points)
		{
			if (Target == null)
			{
				return false;
			}

			try
			{
				var result = InlineCalibrate(Earside.None, points);
				if (result)
				{
					// Success restores the tolerance saved by Start.
					LevelRegulator.Tolerance = m_savedTolerance.Value;
					m_savedTolerance = null;
					m_signalFftMeasurement.IsEnabled = false;
				}
				return result;
			}
			catch (Exception)
			{
				Stop();
			}
			return false;
		}

		public bool InlineCalibrate(Earside earside, ProbePoint[] probePoints)
		{
			// An idle calibrator is restarted and then runs the Starting setup on this same frame.
			if (m_state == CalibratorState.Idle)
			{
				StartInlineCalibration();
				m_state = CalibratorState.Starting;
			}

			var points = probePoints.Select(p => new GainPoint(p.Frequency, p.Input)).ToArray();

			if (m_state == CalibratorState.Starting)
			{
				// When the frame's bands per octave differ from the configured ones, a
				// recalculator spanning the frame's first to last frequency rebins the frame, and
				// the target as well when its bands differ.
				if (FftRecalulations.CalcBandsPerOctave(points) != m_octaveBands)
				{
					m_fftRecalculator = new FftRecalulations(m_octaveBands, points[0].Frequency, points[points.Length - 1].Frequency);
				}
				
				var binned = m_fftRecalculator?.Calc(points) ?? points;

				if (m_target != null && FftRecalulations.CalcBandsPerOctave(m_target) != m_octaveBands)
				{
					m_target = m_fftRecalculator.Calc(m_target);
				}

				// A wider target is cut to the binned frequency range; any remaining length
				// difference throws, which Calibrate turns into Stop.
				if (m_target.Length > binned.Length)
				{
					var minFreq = binned.First().Frequency;
					var maxFreq = binned.Last().Frequency;
					m_target = m_target.Where(t => t.Frequency >= minFreq && t.Frequency <= maxFreq).ToArray();
					if (m_target.Length != binned.Length)
					{
						throw new Exception("Target and measurement points don't match");
					}
				}

				Prepare(binned);

				State = CalibratorState.PreAdjustment;
			}

			// Frames are skipped until the level regulator is within tolerance, so the average
			// only uses frames at the regulated level.
			if (!RemHitCore.LevelRegulator.IsWithinTolerance)
			{
				return false;
			}

			// The first accepted frame seeds the average; later ones use the same dB averaging as
			// the signal phase.
			if (m_inputPoints == null)
			{
				m_inputPoints = points.ToArray();
			}
			else
			{
				var alpha = Calc.GetAveragingAlpha(c_InputAveragingSec, 1.0 / RemHitCore.SamplesPerSecond);
				for (int i = 0; i < points.Length; i++)
				{
					m_inputPoints[i].Gain = Calc.AverageDb(m_inputPoints[i].Gain, points[i].Gain, alpha);
				}
			}

			// Returns false until two seconds' worth of settled frames have been averaged.
			if (++m_inputAverageCount < RemHitCore.SamplesPerSecond * c_InputAveragingSec)
			{
				return false;
			}

			var p = m_inputPoints;
			if (m_fftRecalculator != null)
			{
				p = m_fftRecalculator.Calc(p);
			}
			
			p = PreparePoints(p);

			if (p == null)
			{
				return false;
			}

			if (m_state == CalibratorState.PreAdjustment)
			{
				// Equalizers are adjusted, saved and the regulator reset only when the initial
				// response fails the linearity check; either way the run ends and reports true.
				if (!CheckInitialLinearity(p))
				{
					PreAdjustment(earside, p);
					Save();
					UpdateEqualizers();
					LevelRegulator.Reset();
				}

				m_state = CalibratorState.Undefined;
				IsCalibrating = false;
				return true;
			}
			return false;
		}

		public void Clear()
		{
			ClearEqualizer();
			m_speakerCalibration = null;
		}

		void OnRemCorePropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			switch (args.PropertyName)
			{
				case nameof(IRemHitCore.Dispatcher):
					if (m_signalFftMeasurement != null)
					{
						m_signalFftMeasurement.Dispatcher = m_remCore.Dispatcher;
					}
					break;
				case nameof(IRemHitCore.MaxFrequency):
					if (m_signalFftMeasurement != null)
					{
						m_signalFftMeasurement.MaxFrequency = m_remCore.MaxFrequency.Value;
					}
					break;
				case nameof(IRemHitCore.OctaveBands):
					if (m_signalFftMeasurement != null)
					{
						m_signalFftMeasurement.OctaveDivider = (int)m_remCore.OctaveBands.Value;
					}
					break;
			}
		}

		public override ISpeakerCalibration SpeakerCalibration
		{
			get => base.SpeakerCalibration;
			set
			{
				// Any running calibration is stopped before a new calibration replaces the current
				// one.
				Stop();
				base.SpeakerCalibration = value;
			}
		}
	}
}
