/*
 * Runs xUnit checks on Cores.Core helpers: custom signal numbering over a temporary configuration,
 * parsing and printing of environmental conditions, equipment text and feature switches, cloning,
 * relaying of hardware-change events, and the external power monitor. The power test uses two
 * devices: StubHardware's device, whose IsPowered can be set, and a private device whose IsPowered
 * throws once it is disconnected. It pumps a WPF dispatcher frame for 1.5 seconds between
 * switching both devices off and checking the monitors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Common.Config.Suite;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Cores.Core.Aud;
using Cores.Core.Common;
using Stubs.Hardware;
using Xunit;

namespace Cores.Core.Tests
{
    public class CommonTests
    {
        [Fact]
        public void CustomSignalsAreNumberedFromTheirFolders()
        {
            // The using block disposes the configuration when the test ends.
            using (var config = new TestConfiguration())
            {
                // The test expects c.wav under InstallPath/en/CustomSignals, which matches this
                // language.
                config.GetSetting<SuiteSettings>().LocalizationSettings.Language = "en";
                config.Write("Data/CustomSignals/a.json", "{ \"Name\": \"A\", \"File\": \"a.wav\", \"CalibrationOffset\": 1.5, \"SignalType\": \"None\" }");
                config.Write("Data/CustomSignals/b.json", "{ \"Name\": \"B\", \"File\": \"b.wav\", \"SignalType\": \"Transducer\" }");
                config.Write("Install/en/CustomSignals/c.json", "{ \"Name\": \"C\", \"File\": \"c.wav\", \"CalibrationOffset\": -2 }");

                var manager = new CustomSignalManager(config);
                Assert.Equal(3, manager.CustomSignals.Count());
                var folder = Path.Combine(config.DataPath, "CustomSignals");
                // Plain and transducer signals are numbered separately: a (SignalType None)
                // becomes Custom1 and b (Transducer) becomes TransducerCustom1. c has no
                // SignalType and comes after a, so it becomes Custom1 + 1.
                Assert.Equal(folder + @"\a.wav", manager.GetFile(SignalType.Custom1));
                Assert.Equal(1.5, manager.GetCalibrationOffset(SignalType.Custom1));
                Assert.Equal(folder + @"\b.wav", manager.GetFile(SignalType.TransducerCustom1));
                Assert.Equal(Path.Combine(config.InstallPath, "en", "CustomSignals") + @"\c.wav", manager.GetFile(SignalType.Custom1 + 1));
                Assert.Equal(-2, manager.GetCalibrationOffset(SignalType.Custom1 + 1));
                // Numbers past the assigned ones give a null file and a calibration offset of 0.
                Assert.Null(manager.GetFile(SignalType.Custom1 + 2));
                Assert.Equal(0, manager.GetCalibrationOffset(SignalType.TransducerCustom1 + 1));
            }
        }

        [Fact]
        public void EnvironmentalConditionsParseUnits()
        {
            var celsius = new EnvironmentalConditions("21.5 °C, 40 %, 990 mbar");
            Assert.Equal(21.5, celsius.Temperature);
            Assert.Equal(40, celsius.Humidity);
            Assert.Equal(990, celsius.Pressure);
            // 21.5 prints as 22, humidity prints without a space, and 990 mbar prints as 990 hPa.
            Assert.Equal("22 °C, 40%, 990 hPa", celsius.ToString());
            // (68 − 32) × 5 / 9 = 20 °C, compared to six decimals.
            Assert.Equal(20, new EnvironmentalConditions("68 °F").Temperature.Value, 6);
            Assert.Equal(20, new EnvironmentalConditions("68degF").Temperature.Value, 6);
            Assert.Equal(19, new EnvironmentalConditions("19degC, 1001hPa").Temperature);
            // With no text, the defaults are 23 °C, 50% and 1013 hPa.
            Assert.Equal("23 °C, 50%, 1013 hPa", new EnvironmentalConditions().ToString());
        }

        [Fact]
        public void EquipmentTextAndFeatureControl()
        {
            // ToShortDateString follows the current culture, so the expected text is built the
            // same way.
            Assert.Equal("Meter, #M1, " + new DateTime(2024, 5, 6).ToShortDateString(),
                new CalibrationEquipment { Name = "Meter", Serial = "M1", CalibrationDate = new DateTime(2024, 5, 6) }.ToString());
            Assert.Equal("Meter", new CalibrationEquipment { Name = "Meter" }.ToString());
            // A serial without a name gives an empty string.
            Assert.Equal(string.Empty, new CalibrationEquipment { Serial = "M1" }.ToString());

            var features = new FeatureControl();
            Assert.False(features.IsAllowed("Tab"));
            features.Allow("Tab");
            Assert.True(features.IsAllowed("Tab"));
            // Deny overrides the earlier Allow.
            features.Deny("Tab");
            Assert.False(features.IsAllowed("Tab"));
            Assert.True(features.IsDenied("Tab"));
        }

        [Fact]
        public void EqualizationClones()
        {
            var eq = new Equalization(new[] { new EqPoint(EqPoint.FilterType.LowShelf, 200, -3, 0.7, true), new EqPoint(1000, 2, 1, true) }, 1, 2);
            var clone = (Equalization)eq.Clone();
            // The clone gets a new points array and a new object for each point, with the same
            // frequency and type.
            Assert.NotSame(eq.EqualizationPoints, clone.EqualizationPoints);
            Assert.All(eq.EqualizationPoints.Zip(clone.EqualizationPoints, (a, b) => (a, b)), p =>
            {
                Assert.NotSame(p.a, p.b);
                Assert.Equal(p.a.Frequency, p.b.Frequency);
                Assert.Equal(p.a.Type, p.b.Type);
            });
            Assert.Equal(1, clone.InputGain);

            var biquads = new Equalization(new[] { new BiquadPoint(new[] { 1.0, 0.5 }) });
            var biquadClone = (Equalization)biquads.Clone();
            // An equalization built from biquads alone has null EqualizationPoints after cloning,
            // while its biquad points are copied with equal coefficients.
            Assert.Null(biquadClone.EqualizationPoints);
            Assert.NotSame(biquads.BiquadPoints[0], biquadClone.BiquadPoints[0]);
            Assert.Equal(new[] { 1.0, 0.5 }, biquadClone.BiquadPoints[0].Coefficients);
        }

        [Fact]
        public void HardwareChangesAreRelayedAndChannelsCloned()
        {
            var notifier = new NotifyHardwareChanged();
            HardwareChangedEventArgs received = null;
            notifier.HardwareChanged += (sender, args) => received = args;
            var hardware = new StubHardware("StubHW", "SN1", OutputType.Air);
            notifier.OnHardwareChanged(this, new HardwareChangedEventArgs(ModuleId.SuiteRem, hardware, 5));
            // The event arguments arrive unchanged: the same hardware instance and data 5.
            Assert.Same(hardware, received.Hardware);
            Assert.Equal(5, received.Data);

            var transducer = new Transducer { Id = "A" };
            var channel = new OutputChannel(OutputType.Air, transducer, Earside.Left);
            var clone = (OutputChannel)channel.Clone();
            Assert.Equal(Earside.Left, clone.Earside);
            Assert.Equal(OutputType.Air, clone.OutputType);
        }

        /// <summary>A device whose status query fails once it is disconnected.</summary>
        private sealed class DisconnectingDevice : IHardwareDevice
        {
            /// <summary>
            /// A public field, so the test can disconnect the device. IsPowered then throws.
            /// </summary>
            public bool Connected = true;
            public T GetInterface<T>() where T : class => null;
            public IEnumerable<OutputType> Outputs => new OutputType[0];
            public bool IsPowered => Connected ? true : throw new InvalidOperationException("Device disconnected");
            public string Serial => "SN2";
            public double LevelLatency => 0;
        }

        [Fact]
        public void PowerMonitorFollowsTheDevice()
        {
            // The cast gives access to the settable IsPowered.
            var device = (StubDevice)new StubHardware("StubHW", "SN1", OutputType.Air).Device;
            var monitor = new ExternalPowerMonitor(device);
            monitor.IsEnabled = true;
            Assert.True(monitor.IsPowered);
            var disconnecting = new DisconnectingDevice();
            var disconnected = new ExternalPowerMonitor(disconnecting) { IsEnabled = true };
            Assert.True(disconnected.IsPowered);

            // Both devices go off together, before the dispatcher frame runs.
            device.IsPowered = false;
            disconnecting.Connected = false;
            var frame = new DispatcherFrame();
            var stop = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            stop.Tick += (sender, args) => { stop.Stop(); frame.Continue = false; };
            stop.Start();
            // PushFrame blocks and runs dispatcher work until the timer's Tick clears
            // frame.Continue.
            Dispatcher.PushFrame(frame);
            Assert.False(monitor.IsPowered);
            Assert.False(disconnected.IsPowered);
            // After the throwing query, the monitor reports unpowered and stays enabled.
            Assert.True(disconnected.IsEnabled);
        }
    }
}
