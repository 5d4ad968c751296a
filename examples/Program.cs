/*
 * Runs the transducer and level-regulation cores against stub hardware. It installs a
 * configuration rooted in a temporary folder, lists the transducers with their 1 kHz tone RETSPL,
 * and writes and saves calibration levels for the default air transducer. A second manager then
 * reads those levels back, and the temporary folders are deleted. Last, it runs a level regulator
 * over a stub measurement loop and waits for it to reach the measuring state.
 */
using System;
using System.IO;
using System.Threading;
using Common.Interfaces.Configuration;
using Common.Interfaces.Enums;
using Common.SuiteTools;
using Cores.Core.Aud;
using Cores.Core.RemHit;
using Stubs.Hardware;

namespace Example
{
    /// <summary>The application's part: its folders under a temporary directory, the shipped descriptors as protected data.</summary>
    internal class Configuration : IConfiguration, ISettingsManager
    {
        /// <summary>
        /// Every writable folder lies under this root, so Clean removes everything written here
        /// with one recursive delete.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "CoresCoreExample");

        public string DataPath => Path.Combine(m_root, "Data");
        public string InstallPath => Path.Combine(m_root, "Install");
        public string CompanyDataPath => Path.Combine(m_root, "Company");
        public string ProtectedDataPath { get; } = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "data"));
        public ISettingsManager SettingsManager => this;
        /// <summary>
        /// Each call builds a new default instance, so no setting persists between calls.
        /// </summary>
        public T GetSetting<T>() => Activator.CreateInstance<T>();
        public void Clean() => Directory.Delete(m_root, true);
    }

    internal static class Program
    {
        private static StubHardware Hardware() => new StubHardware("StubHW", "EX1", OutputType.Air, OutputType.Bone, OutputType.FreeField);

        private static void Main()
        {
            var configuration = new Configuration();
            SuiteProps.Configuration = configuration;

            string id;
            using (var manager = new TransducerManager(configuration, Hardware()))
            {
                foreach (Transducer transducer in manager.Transducers)
                    Console.WriteLine($"{transducer.Id,-8} {transducer.LocalName,-28} RETSPL 1 kHz: {transducer.GetRETSPL(SignalType.Tone, 1000),5:F1} dB");

                var air = manager.GetDefaultTransducer(TransducerType.Air);
                id = air.Id;
                var calibration = (TransducerCalibration)air.Calibration;
                foreach (var side in new[] { Earside.Left, Earside.Right })
                {
                    foreach (var frequency in new[] { 500, 1000, 2000 })
                        calibration.SetLevel(side, SignalType.Tone, frequency, 80 + frequency / 1000.0);
                    calibration.SetTime(side, DateTime.Now);
                }
                manager.SaveCalibration(calibration);
            }

            // A second manager with new stub hardware on the same configuration, so the transducer
            // found by id carries the stored calibration.
            using (var manager = new TransducerManager(configuration, Hardware()))
            {
                var air = manager.FindTransducer(id);
                var calibration = (TransducerCalibration)air.Calibration;
                Console.WriteLine($"{id} calibrated: {air.IsCalibrated}, left 1 kHz {calibration.GetLevel(Earside.Left, SignalType.Tone, 1000)} dB, "
                    + $"right 2 kHz {calibration.GetLevel(Earside.Right, SignalType.Tone, 2000)} dB");
            }
            // Deletes the whole root, including the saved calibration, so the next run starts with
            // empty folders.
            configuration.Clean();

            var signal = new StubTestSignal { MinLevel = 20, MaxLevel = 90, CanCalibrate = true };
            var fft = new StubFftControl(Hardware());
            using (var loop = new StubMeasurement(signal, fft) { PathGain = 5 })
            {
                var regulator = new LevelRegulator(signal, fft, new RmsMeasurement(loop)) { TargetLevel = 70 };
                regulator.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(LevelRegulator.State))
                        Console.WriteLine($"State: {regulator.State} ({regulator.StatusText}), signal {signal.Level:F1} dB");
                };
                loop.Start();
                regulator.Mode = LevelRegulatorMode.ActiveRegulation;
                // Polls every 100 ms for at most 200 rounds, about 20 s, and stops early once the
                // state is Measuring. The line after it prints whether or not that state was
                // reached.
                for (var i = 0; i < 200 && regulator.State != RegulationState.Measuring; i++)
                    Thread.Sleep(100);
                Console.WriteLine($"Target {regulator.TargetLevel} dB reached with the signal at {signal.Level:F1} dB");
            }
        }
    }
}
