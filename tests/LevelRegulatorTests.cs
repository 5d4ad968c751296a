/*
 * Tests LevelRegulator against a stub signal and a stub measurement joined in a loop, and also
 * tests the RmsMeasurement and OpenFitControl that work with it. Loop wires the signal into the
 * measurement and, through an RmsMeasurement, into the regulator. It also records each State
 * notification and starts the measurement. The loop tests set Mode and then poll with WaitFor
 * while the running measurement moves the regulator on, so they depend on timing. The RMS and
 * open-fit tests instead push values or states by hand and check the results synchronously.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Enums;
using Common.Localization.Properties;
using Cores.Core.RemHit;
using Stubs.Hardware;
using Xunit;

namespace Cores.Core.Tests
{
    public class LevelRegulatorTests
    {
        /// <summary>A regulator with an RMS measurement on the acoustic loop, as the REM module joins them.</summary>
        private sealed class Loop : IDisposable
        {
            public readonly StubTestSignal Signal = new StubTestSignal { MinLevel = 20, MaxLevel = 90, CanCalibrate = true };
            public readonly StubMeasurement Measurement;
            public readonly LevelRegulator Regulator;
            /// <summary>
            /// Filled under a lock by the State handler while the test thread polls, and joined
            /// into WaitFor's failure message so a timed-out test shows which states it passed
            /// through.
            /// </summary>
            public readonly List<RegulationState> States = new List<RegulationState>();

            /// <summary>
            /// Every test here uses a path gain of 5 and starts from a target of 70; withRms false
            /// builds a regulator that has no RMS measurement at all.
            /// </summary>
            public Loop(double pathGain, bool withRms = true)
            {
                var fft = new StubFftControl(new StubHardware("StubHW", "SN1"));
                Measurement = new StubMeasurement(Signal, fft) { PathGain = pathGain };
                Regulator = new LevelRegulator(Signal, fft, withRms ? new RmsMeasurement(Measurement) : null) { TargetLevel = 70 };
                Regulator.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(LevelRegulator.State))
                        lock (States)
                            States.Add(Regulator.State);
                };
                // Started only after the handler is attached, so no State change caused by the
                // first measurements goes unrecorded.
                Measurement.Start();
            }

            public void WaitFor(Func<bool> condition, double seconds = 20)
            {
                var watch = Stopwatch.StartNew();
                // Polls every 20 ms until the condition holds or the limit, 20 seconds by default,
                // runs out.
                while (!condition() && watch.Elapsed.TotalSeconds < seconds)
                    Thread.Sleep(20);
                // Checks the condition once more, so a timeout fails the test with the recorded
                // states instead of returning quietly.
                Assert.True(condition(), "States: " + string.Join(", ", States));
            }

            public void Dispose() => Measurement.Dispose();
        }

        [Fact]
        public void ActiveRegulationReachesTheTargetThenPlaysBack()
        {
            using (var loop = new Loop(pathGain: 5))
            {
                loop.Regulator.Mode = LevelRegulatorMode.ActiveRegulation;
                loop.WaitFor(() => loop.Regulator.State == RegulationState.Measuring);
                // With a target of 70 and a path gain of 5, the signal is expected to settle
                // between 64 and 66, around 70 − 5 = 65.
                Assert.InRange(loop.Signal.Level, 64, 66);
                // Once the target is reached, the mode has switched by itself from
                // ActiveRegulation to BackPlay, with calibration ended and playback running.
                Assert.Equal(LevelRegulatorMode.BackPlay, loop.Regulator.Mode);
                Assert.True(loop.Regulator.IsLevelReached);
                Assert.False(loop.Signal.IsCalibrating);
                Assert.True(loop.Signal.IsPlaying);
                Assert.Equal(Resources.Measuring, loop.Regulator.StatusText);
                Assert.Contains(RegulationState.AdujstingRegulating, loop.States);
                Assert.InRange(loop.Regulator.NoiseFloor.Value, 25, 35);

                var reached = loop.Signal.Level;
                // In BackPlay a new target moves the signal immediately by the same difference of
                // 5, checked to six decimals with no waiting.
                loop.Regulator.TargetLevel = 75;
                Assert.Equal(reached + 5, loop.Signal.Level, 6);
            }
        }

        [Fact]
        public void UnreachableTargetStopsWithTheSignalAtItsMinimum()
        {
            using (var loop = new Loop(pathGain: 5))
            {
                loop.Regulator.TargetLevel = 110;
                loop.Regulator.Mode = LevelRegulatorMode.ActiveRegulation;
                loop.WaitFor(() => loop.Regulator.Mode == LevelRegulatorMode.None);
                // Giving up on an unreachable target reports TooMuchNoise with MeasuredTooLow and
                // leaves the signal at its minimum of 20.
                Assert.Equal(RegulationState.TooMuchNoise, loop.Regulator.State);
                Assert.Equal(RegulationProcessState.MeasuredTooLow, loop.Regulator.ProcessState);
                Assert.Equal(20, loop.Signal.Level);
                Assert.Equal(Resources.TooMuchNoise, loop.Regulator.StatusText);
            }
        }

        [Fact]
        public void PassiveModeWaitsTheStablePeriodThenMeasures()
        {
            using (var loop = new Loop(pathGain: 5))
            {
                var processStates = new List<RegulationProcessState>();
                loop.Regulator.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(LevelRegulator.ProcessState))
                        lock (processStates)
                            processStates.Add(loop.Regulator.ProcessState);
                };
                // Set before Passive mode starts, so the test can show that passive mode keeps the
                // level at 60.
                loop.Signal.Level = 60;
                loop.Regulator.Mode = LevelRegulatorMode.Passive;
                loop.WaitFor(() => loop.Regulator.State == RegulationState.Measuring);
                Assert.Equal(60, loop.Signal.Level);
                Assert.True(loop.Signal.IsPlaying);
                // The process states must arrive in exactly this order, ending in None once
                // measuring has begun.
                lock (processStates)
                    Assert.Equal(new[] { RegulationProcessState.WaitingForNewRms, RegulationProcessState.WaitingForStablePeriod,
                        RegulationProcessState.WaitingForMeasurement, RegulationProcessState.None }, processStates.ToArray());

                // the probe over its limit stops the measurement with the signal at its minimum
                loop.Regulator.ProbeLimit = 50;
                // Lowering the probe limit to 50 is expected to stop the running measurement
                // within 5 seconds.
                loop.WaitFor(() => loop.Regulator.Mode == LevelRegulatorMode.None, 5);
                Assert.Equal(RegulationState.ProbeOverload, loop.Regulator.State);
                Assert.Equal(20, loop.Signal.Level);
            }
        }

        [Fact]
        public void ActiveModeWithoutRmsMeasurementIsRegulated()
        {
            using (var loop = new Loop(pathGain: 5, withRms: false))
            {
                loop.Regulator.Mode = LevelRegulatorMode.ActiveRegulation;
                // With no RMS measurement, asking for ActiveRegulation gives Regulated at once;
                // setting None then returns to Stopped with the ready-to-test text.
                Assert.Equal(LevelRegulatorMode.Regulated, loop.Regulator.Mode);
                loop.Regulator.Mode = LevelRegulatorMode.None;
                Assert.Equal(RegulationState.Stopped, loop.Regulator.State);
                Assert.Equal(Resources.ReadyToTest, loop.Regulator.StatusText);
            }
        }

        /// <summary>
        /// Raise pushes a spectrum by hand, always for the right ear, so the RMS handler has run by
        /// the time Raise returns.
        /// </summary>
        private sealed class Spectra : IMeasurement
        {
            public event Action<Earside, ProbePoint[]> NewDataAvailable;
            public void Raise(ProbePoint[] points) => NewDataAvailable?.Invoke(Earside.Right, points);
        }

        [Fact]
        public void RmsMeasurementOverRangesWeightingAndAverage()
        {
            var spectra = new Spectra();
            var rms = new RmsMeasurement(spectra);
            double reference = 0, probe = 0;
            rms.NewRmsValuesAvailable += (side, r, p) => { reference = r; probe = p; };
            var points = new[] { new ProbePoint(125, 60, 70), new ProbePoint(1000, 60, 70), new ProbePoint(4000, 60, 70) };

            // With no band selected, all three points sum in power: 10·log10(3·10^6) ≈ 64.77, and
            // the probe gives 70 + 4.77.
            spectra.Raise(points);
            Assert.Equal(60 + 10 * Math.Log10(3), reference, 6);
            Assert.Equal(70 + 10 * Math.Log10(3), probe, 6);
            // A single Frequency keeps only the 1000 Hz point, so the result is its 60.
            rms.Frequency = 1000;
            spectra.Raise(points);
            Assert.Equal(60, reference, 6);
            rms.Frequency = null;
            // FirstFrequency 1000 keeps two equal points, 60 + 10·log10(2) ≈ 63.01; adding
            // LastFrequency 2000 drops 4000 Hz and leaves 60.
            rms.FirstFrequency = 1000;
            spectra.Raise(points);
            Assert.Equal(60 + 10 * Math.Log10(2), reference, 6);
            rms.LastFrequency = 2000;
            spectra.Raise(points);
            Assert.Equal(60, reference, 6);

            rms.FirstFrequency = null;
            rms.Frequency = 125;
            // A-weighting at 125 Hz lowers both values by about 16.2, compared to one decimal,
            // while the input of 60 in the points passed in stays unchanged.
            rms.WeightingType = WeightingType.A;
            spectra.Raise(points);
            Assert.Equal(60 - 16.2, reference, 1);
            Assert.Equal(70 - 16.2, probe, 1);
            Assert.Equal(60, points[0].Input);

            rms.WeightingType = WeightingType.None;
            // After Reset, 60 comes back as 60, and a following 70 gives 65. That is the plain
            // mean in dB, not the power mean of about 67.4.
            rms.AverageCount = 1;
            rms.Reset();
            spectra.Raise(points);
            Assert.Equal(60, reference, 6);
            spectra.Raise(new[] { new ProbePoint(125, 70, 80) });
            Assert.Equal(65, reference, 6);
        }

        [Fact]
        public void OpenFitStoresAndAppliesReachedLevels()
        {
            var signal = new StubTestSignal { SignalType = SignalType.FaroFrapIgpd, MaxLevel = 90 };
            var regulator = new LevelRegulator(signal) { TargetLevel = 65 };
            var openFit = new OpenFitControl(regulator, signal) { IsActive = true };

            // Ready with the control active starts an open-fit calibration; Finished after the
            // signal reaches 58 against the target of 65 ends it, a gap of 7.
            regulator.State = RegulationState.Ready;
            Assert.True(openFit.IsCalibrating);
            Assert.False(openFit.IsCalibrated);
            signal.Level = 58;
            regulator.ProcessState = RegulationProcessState.Finished;
            regulator.State = RegulationState.Finished;
            Assert.False(openFit.IsCalibrating);
            // The result still counts as calibrated after the signal type changes.
            signal.SignalType = SignalType.SynchronizedFaroFrapOld;
            Assert.True(openFit.IsCalibrated);

            regulator.TargetLevel = 70;
            // A new Ready applies the gap: target 70 gives 70 − 7 = 63, in Passive mode and
            // without calibrating again.
            regulator.State = RegulationState.Ready;
            Assert.Equal(63, signal.Level);
            Assert.Equal(LevelRegulatorMode.Passive, regulator.Mode);
            Assert.False(openFit.IsCalibrating);
            regulator.TargetLevel = 100;
            // Running applies it too, capped at MaxLevel: 100 − 7 = 93 becomes 90.
            regulator.ProcessState = RegulationProcessState.Running;
            Assert.Equal(90, signal.Level);
            // Calibrating again ends at 75 against a target of 80, yet the next Ready for 64 gives
            // 57, which is 64 − 7, the gap from the first calibration.
            openFit.IsCalibrating = true;
            regulator.TargetLevel = 80;
            signal.Level = 75;
            regulator.ProcessState = RegulationProcessState.Finished;
            regulator.State = RegulationState.Finished;
            regulator.TargetLevel = 64;
            regulator.State = RegulationState.Ready;
            Assert.Equal(57, signal.Level);

            // ClearCalibration and, after a Finished with a tone signal, ClearAll both leave the
            // control uncalibrated.
            openFit.ClearCalibration();
            Assert.False(openFit.IsCalibrated);
            signal.SignalType = SignalType.Tone;
            regulator.State = RegulationState.Finished;
            openFit.ClearAll();
            Assert.False(openFit.IsCalibrated);
        }
    }
}
