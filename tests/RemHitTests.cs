/*
 * Tests the REM/HIT microphone calibration and the supporting REM pieces. The calibration parts
 * cover values, serials and curves kept per ear, file and binary round trips, change events, the
 * hardware-changed notice and telemetry. The speaker and probe-response parts cover saving,
 * reloading and deep cloning. The remaining parts cover the percentile processor over time,
 * re-binning a fine spectrum into fractional-octave bands, and the vocal-effort equalization
 * lookup. Services the code finds through SuiteProps are registered only around the call that
 * needs them and unregistered right after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Common.Config.TestSettings.Rem.Common;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Common.SuiteTools;
using Cores.Core.Common;
using Cores.Core.Rem;
using Cores.Core.RemHit;
using Stubs.Hardware;
using Xunit;

namespace Cores.Core.Tests
{
    public class RemHitTests
    {
        /// <summary>The REM and HIT modules' calibrations, as those modules derive them.</summary>
        private class RemCalibration : BaseRemHitCalibration, IRemCalibration
        {
            public RemCalibration() : base(1, 2)
            {
            }

            /// <summary>
            /// Sends this calibration's telemetry under the tag "Rem" for the given hardware, which
            /// the test reads back through the Telemetry collector.
            /// </summary>
            public void Saved(IHardware hardware) => SaveTelemetry("Rem", "Saved", hardware);
        }

        private class Telemetry : ITelemetryControl
        {
            /// <summary>
            /// Collects every name/value pair passed to Event; ToDictionary returns only the id.
            /// </summary>
            public readonly List<(string name, object value)> Data = new List<(string name, object value)>();
            public IDictionary<string, object> ToDictionary(string id, string serial) => new Dictionary<string, object> { ["Id"] = id };
            public void Event(string tag, string action, IEnumerable<(string name, object value)> data) => Data.AddRange(data);
        }

        private class HitCalibration : BaseRemHitCalibration, IHitCalibration
        {
            public HitCalibration() : base(0, 0)
            {
            }
        }

        [Fact]
        public void RemHitCalibrationValuesFilesAndEvents()
        {
            using (var config = new TestConfiguration())
            {
                var calibration = new RemCalibration();
                // SetCalValue reports whether the value changed: true the first time, false for
                // the same 1.234 again.
                Assert.True(calibration.SetCalValue(Earside.Left, RemHitCalibrationType.BTE, 1.234));
                Assert.False(calibration.SetCalValue(Earside.Left, RemHitCalibrationType.BTE, 1.234));
                calibration.SetSerial(Earside.Left, RemHitCalibrationType.BTE, "M1");
                calibration.SetCalibrationTime(Earside.Left, RemHitCalibrationType.BTE, new DateTime(2024, 1, 2));
                calibration.SetDeviceSerial(Earside.Left, "D1");
                calibration.SetReferenceCurve(Earside.Left, new[] { new GainPoint(1000, 2.345) });
                // The left ear is not valid with only a BTE value and becomes valid once ITE data
                // is added. IsValid() over both ears stays false because the right ear is empty.
                Assert.False(calibration.IsValid(Earside.Left));
                calibration.SetData(Earside.Left, RemHitCalibrationType.ITE, new RemHitMicrophoneData { Value = -0.5 });
                Assert.True(calibration.IsValid(Earside.Left));
                Assert.False(calibration.IsValid());
                Assert.Null(calibration.GetDeviceSerial(Earside.Right));
                // An unset value reads as 0 and an unset device serial reads as null.
                Assert.Equal(0, calibration.GetCalValue(Earside.Right, RemHitCalibrationType.ITE));

                var path = Path.Combine(config.DataPath, "rem.cal");
                // After the file round trip, 1.234 comes back as 1.2 and the curve's 2.345 as 2.3,
                // while the serials and the calibration time come back as written.
                Assert.True(calibration.Export(path));
                var imported = new RemCalibration();
                Assert.True(imported.Import(path));
                Assert.Equal(1.2, imported.GetCalValue(Earside.Left, RemHitCalibrationType.BTE));
                Assert.Equal(2.3, imported.GetReferenceCurve(Earside.Left).Single().Gain);
                Assert.Equal("M1", imported.GetSerial(Earside.Left, RemHitCalibrationType.BTE));
                Assert.Equal(new DateTime(2024, 1, 2), imported.GetCalibrationTime(Earside.Left, RemHitCalibrationType.BTE));
                Assert.Equal("D1", imported.GetDeviceSerial(Earside.Left));
                var binary = new RemCalibration();
                // The binary form keeps one more decimal, so 1.234 comes back as 1.23, and the ITE
                // value of −0.5 comes back unchanged.
                Assert.True(binary.FromBinary(calibration.ToBinary()));
                Assert.Equal(1.23, binary.GetCalValue(Earside.Left, RemHitCalibrationType.BTE));
                Assert.Equal(-0.5, binary.GetCalValue(Earside.Left, RemHitCalibrationType.ITE));

                var hitPath = Path.Combine(config.DataPath, "hit.cal");
                new HitCalibration().Export(hitPath);
                // The REM calibration refuses a file exported by the HIT one with
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => new RemCalibration().Import(hitPath));

                calibration.SetCalValue(Earside.Right, RemHitCalibrationType.ITE, 1);
                var cleared = new System.Collections.Generic.List<Earside>();
                calibration.CalibrationChanged += (side, mic) => cleared.Add(side);
                // Clearing Binaural raises CalibrationChanged once per ear, left before right, and
                // removes the stored data.
                calibration.Clear(Earside.Binaural);
                Assert.Equal(new[] { Earside.Left, Earside.Right }, cleared.ToArray());
                Assert.Null(calibration.GetData(Earside.Left, RemHitCalibrationType.BTE));

                var notifier = new NotifyHardwareChanged();
                HardwareChangedEventArgs changed = null;
                notifier.HardwareChanged += (sender, args) => changed = args;
                // Registered only around the call, so OnCalibrationSaved finds the notifier
                // through SuiteProps and reports SuiteRem together with the same hardware instance
                // it was given.
                SuiteProps.Register<INotifyHardwareChanged>(notifier);
                var hardware = new StubHardware("StubHW", "SN1");
                calibration.OnCalibrationSaved(hardware, "data");
                SuiteProps.UnRegister(notifier);
                Assert.Equal(ModuleId.SuiteRem, changed.ModuleId);
                Assert.Same(hardware, changed.Hardware);

                // telemetry passes over a microphone set to no data
                calibration.SetData(Earside.Left, RemHitCalibrationType.ITE, null);
                calibration.SetCalValue(Earside.Left, RemHitCalibrationType.BTE, 3);
                var telemetry = new Telemetry();
                SuiteProps.Register<ITelemetryControl>(telemetry);
                calibration.Saved(hardware);
                SuiteProps.UnRegister(telemetry);
                // Each name joins ear and microphone, as in "LeftBTE". The value is boxed as a
                // double, so the expected 3 must be written 3.0 for the tuples to compare equal.
                Assert.Contains(("LeftBTE", (object)3.0), telemetry.Data);
            }
        }

        [Fact]
        public void SpeakerCalibrationsAreSavedAndCloned()
        {
            using (var config = new TestConfiguration())
            {
                var settings = new FFSpeakerSettings();
                // Both managers share the settings object and the configuration, so the second one
                // reads what the first saved.
                var manager = new SpeakerCalibrationManager(settings, config);
                var calibration = new SpeakerCalibration { Name = "S1", OutputType = OutputType.FreeField };
                calibration.Set(Earside.Left, new SpeakerCalibrationData
                {
                    CalibrationPoints = new[] { new EqPoint(EqPoint.FilterType.HighShelf, 4000, 3, 0.7, true) },
                    ResultPoints = new[] { new GainPoint(1000, 1.5) },
                    InputGain = 2
                });
                calibration.Set(Earside.Right, new SpeakerCalibrationData { InputGain = 4 });
                Assert.Equal(4, ((SpeakerCalibrationData)calibration.Get(Earside.Right)).InputGain);
                manager.SpeakerCalibrations.Add(calibration);
                manager.Save();
                // The FreeField binding is made after Save, and the reloaded manager still returns
                // the reloaded copy for that output.
                manager.SetSpeakerCalibration(OutputType.FreeField, calibration);

                var loaded = new SpeakerCalibrationManager(settings, config);
                // The lookup by Guid returns a reloaded copy, which must carry the name, filter
                // type, gains and the data of both ears.
                var copy = (SpeakerCalibration)loaded.GetSpeakerCalibration(calibration.Guid);
                Assert.Equal("S1", copy.Name);
                var left = (SpeakerCalibrationData)copy.LeftCalibration;
                Assert.Equal(2, left.InputGain);
                Assert.Equal(EqPoint.FilterType.HighShelf, left.CalibrationPoints.Single().Type);
                Assert.Equal(1.5, left.ResultPoints.Single().Gain);
                Assert.Equal(4, ((SpeakerCalibrationData)copy.RightCalibration).InputGain);
                Assert.Same(copy, loaded.GetSpeakerCalibration(OutputType.FreeField));
                // An output that was never bound gives null.
                Assert.Null(loaded.GetSpeakerCalibration(OutputType.FreeField2));

                // Clone keeps the Guid, but the data of each ear, the point arrays and each point
                // are separate objects holding equal values.
                var clone = (SpeakerCalibration)calibration.Clone();
                var original = (SpeakerCalibrationData)calibration.LeftCalibration;
                var cloned = (SpeakerCalibrationData)clone.LeftCalibration;
                Assert.Equal(calibration.Guid, clone.Guid);
                Assert.NotSame(original, cloned);
                Assert.NotSame(original.CalibrationPoints, cloned.CalibrationPoints);
                Assert.NotSame(original.CalibrationPoints[0], cloned.CalibrationPoints[0]);
                Assert.NotSame(original.ResultPoints[0], cloned.ResultPoints[0]);
                Assert.Equal(1.5, cloned.ResultPoints[0].Gain);
                Assert.NotSame(calibration.RightCalibration, clone.RightCalibration);
            }
        }

        [Fact]
        public void ProbeResponseGainAndClone()
        {
            var response = new ProbeResponseCalibration(Earside.Left, new[] { new ProbePoint(1000, 60, 65.5) });
            // The gain is output minus input: 65.5 − 60 = 5.5.
            Assert.Equal(5.5, response.GetGain().Single().Gain);
            var clone = (ProbeResponseCalibration)response.Clone();
            // The clone has its own points and the same Time; changing a point in the clone leaves
            // the original's 65.5 as it was.
            Assert.NotSame(response.Points, clone.Points);
            Assert.Equal(response.Time, clone.Time);
            clone.Points[0].Output = 70;
            Assert.Equal(65.5, response.Points[0].Output);
        }

        /// <summary>
        /// Builds two bands per spectrum, with the output at 1000 Hz one above that at 500 Hz, so
        /// each output percentile at 1000 Hz comes out 1 higher.
        /// </summary>
        private static ProbePoint[] Spectrum(double output, double input) => new[] { new ProbePoint(500, input, output), new ProbePoint(1000, input, output + 1) };

        [Fact]
        public void PercentilesOverTime()
        {
            var processor = new PercentileProcessor(new[] { 10, 50, 90, 100 }) { ProcessInput = true };
            foreach (var level in new[] { 5, 3, 9, 1, 7, 2, 10, 4, 8, 6 })
                processor.Process(Earside.Left, Spectrum(level, level + 50));
            processor.ProcessLtas(Earside.Left, Spectrum(40, 30));

            var points = processor.GetPercentiles(Earside.Left);
            Assert.Equal(new[] { 500, 1000 }, points.Select(p => p.Frequency));
            // The ten outputs sort to 1 through 10, and for percentiles 10, 50, 90 and 100 the
            // test expects 2, 6, 10 and 10. The inputs give the same pattern plus 50.
            Assert.Equal(new double[] { 2, 6, 10, 10 }, points[0].OutputPercentiles);
            Assert.Equal(new double[] { 3, 7, 11, 11 }, points[1].OutputPercentiles);
            Assert.Equal(new double[] { 52, 56, 60, 60 }, points[0].InputPercentiles);
            // The long-term averages come from ProcessLtas alone: output 40 + 1 = 41 and input 30
            // at 1000 Hz.
            Assert.Equal(41, points[1].OutputLtas);
            Assert.Equal(30, points[1].InputLtas);

            // After waiting twice the 200 ms process time, the earlier ten values no longer count,
            // so only 20 and 30 give 20, 30, 30, 30.
            processor.ProcessTime = TimeSpan.FromMilliseconds(200);
            Thread.Sleep(400);
            foreach (var level in new[] { 20, 30 })
                processor.Process(Earside.Left, Spectrum(level, 0));
            Assert.Equal(new double[] { 20, 30, 30, 30 }, processor.GetPercentiles(Earside.Left)[0].OutputPercentiles);

            // Reset leaves no data, and while inactive Process adds none, so both reads give null.
            processor.Reset();
            Assert.Null(processor.GetPercentiles(Earside.Left));
            processor.IsActive = false;
            processor.Process(Earside.Left, Spectrum(1, 1));
            Assert.Null(processor.GetPercentiles(Earside.Left));

            // inputs switched on after the outputs were kept
            var later = new PercentileProcessor(new[] { 50 });
            later.Process(Earside.Left, Spectrum(1, 2));
            // Inputs switched on later count only from then on: the single input 4, not the
            // earlier 2.
            later.ProcessInput = true;
            later.Process(Earside.Left, Spectrum(3, 4));
            Assert.Equal(new double[] { 4 }, later.GetPercentiles(Earside.Left)[0].InputPercentiles);
        }

        [Fact]
        public void FftIntoOctaveBins()
        {
            // The fine spectrum runs from 80 to 1000 Hz in 10 Hz steps, 93 points all at 60.
            var bins = new FftRecalulations(3, 80, 1000);
            var fine = Enumerable.Range(8, 93).Select(i => new GainPoint(i * 10, 60)).ToArray();
            var result = bins.Calc(fine);
            // These are the expected bin frequencies; a flat spectrum averages to 60 in every bin.
            Assert.Equal(new[] { 80, 125, 157, 198, 250, 315, 397, 500, 630, 794, 1000 }, result.Select(p => p.Frequency));
            Assert.All(result, p => Assert.Equal(60, p.Gain, 6));
            // Passing false sums power instead of averaging, so the five points at 60 in the first
            // bin give 60 + 10·log10(5) ≈ 66.99.
            Assert.Equal(60 + 10 * Math.Log10(5), bins.Calc(fine, false)[0].Gain, 6);

            // 125 Hz bin up to 140 Hz: its points 120-140 Hz, the one before (110 Hz) and the one after (150 Hz)
            var ramp = fine.Select(p => new GainPoint(p.Frequency, p.Frequency / 10.0)).ToArray();
            // The power mean of the five ramp levels from 11 to 15 dB is about 13.2, not their
            // plain mean of 13.
            var expected = 10 * Math.Log10(new[] { 11, 12, 13, 14, 15 }.Sum(l => Math.Pow(10, l / 10.0)) / 5);
            Assert.Equal(expected, bins.Calc(ramp)[1].Gain, 6);
            // Probe points have their input and output binned alike, with the output staying 20
            // above the input.
            var probe = bins.Calc(ramp.Select(p => new ProbePoint(p.Frequency, p.Gain, p.Gain + 20)).ToArray());
            Assert.Equal(1000, probe.Last().Frequency);
            Assert.Equal(expected, probe[1].Input, 6);
            Assert.Equal(expected + 20, probe[1].Output, 6);

            // An empty spectrum and a binner built with the default constructor both give null.
            Assert.Null(bins.Calc(new GainPoint[0]));
            Assert.Null(new FftRecalulations().Calc(fine));

            // a spectrum from 0 Hz: its first bin is limited at 0 Hz
            var dc = new[] { new GainPoint(0, 60) }.Concat(fine).ToArray();
            Assert.Equal(0, new FftRecalulations(3, 0, 1000).Calc(dc).First().Frequency);
        }

        [Fact]
        public void LoudnessEffortEqualizations()
        {
            // Normal and Raised have no equalization. Custom 85 and the level 71.8 return the same
            // shared instances as Shout and Raised70, while Custom without a level and the level
            // 60 give none.
            Assert.Null(LoudnessEfforts.GetEqualization(VocalEffortType.Normal));
            Assert.Null(LoudnessEfforts.GetEqualization(VocalEffortType.Raised));
            Assert.Equal(10, LoudnessEfforts.GetEqualization(VocalEffortType.Raised60).EqualizationPoints.Length);
            Assert.Equal(177, LoudnessEfforts.GetEqualization(VocalEffortType.Raised70).EqualizationPoints[0].Frequency);
            Assert.Equal(62, LoudnessEfforts.GetEqualization(VocalEffortType.Shout).EqualizationPoints[0].Frequency);
            Assert.Same(LoudnessEfforts.GetEqualization(VocalEffortType.Shout), LoudnessEfforts.GetEqualization(VocalEffortType.Custom, 85));
            Assert.Null(LoudnessEfforts.GetEqualization(VocalEffortType.Custom, null));
            Assert.Null(LoudnessEfforts.GetEqualization(60));
            Assert.Same(LoudnessEfforts.GetEqualization(VocalEffortType.Raised70), LoudnessEfforts.GetEqualization(71.8));
        }
    }
}
