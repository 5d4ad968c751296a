/*
 * Exercises the audiometric transducer code through xUnit facts. It covers per-ear calibration
 * levels with their file export and import, and the conversion of legacy calibration files. It
 * also covers per-transducer reference thresholds, limits and corrections, calibration corrections
 * read from JSON and INI files, offsets between hardware generations, and the output-to-transducer
 * map. Most facts open a TestConfiguration and build a TransducerManager on it. FindTransducer
 * then hands out shared instances, so imported calibrations and maps can be checked with
 * Assert.Same against them. The nested using blocks dispose the manager before the configuration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Cores.Core.Aud;
using Cores.Core.Common;
using Stubs.Hardware;
using Xunit;

namespace Cores.Core.Tests
{
    public class TransducerTests
    {
        /// <summary>
        /// Covers setting, reading and clearing per-ear levels, calibration state per ear,
        /// metadata, and a full export and import round trip.
        /// </summary>
        [Fact]
        public void CalibrationLevelsAndFiles()
        {
            using (var config = new TestConfiguration())
            using (var manager = new TransducerManager(config))
            {
                // The calibration is bound to the manager's DD45 instance, so the exported file
                // can carry its transducer id.
                var calibration = new TransducerCalibration(manager.FindTransducer("DD45"));
                calibration.SetLevel(Earside.Left, SignalType.Tone, 1000, 70.04);
                calibration.SetLevel(Earside.Left, SignalType.Tone, 2000, 80);
                calibration.SetLevel(Earside.Left, SignalType.Tone, 4000, 90);
                // Passing null clears the 4000 Hz point, leaving points only at 1000 and 2000 Hz.
                calibration.SetLevel(Earside.Left, SignalType.Tone, 4000, null);
                // With interpolation requested, 1500 Hz lies halfway between 1000 and 2000 Hz, so
                // the result is (70.04 + 80) / 2 = 75.02. This shows the interpolation is linear
                // in frequency.
                Assert.Equal(75.02, calibration.GetLevel(Earside.Left, SignalType.Tone, 1500, true).Value, 6);
                // Without the interpolation flag, a frequency that has no stored point gives null.
                Assert.Null(calibration.GetLevel(Earside.Left, SignalType.Tone, 1500));
                // After the 4000 Hz point is cleared, a lookup there still gives 80, while 8000 Hz
                // below gives null.
                Assert.Equal(80, calibration.GetLevel(Earside.Left, SignalType.Tone, 4000));
                Assert.Null(calibration.GetLevel(Earside.Left, SignalType.Tone, 8000));
                Assert.Null(calibration.GetLevel(Earside.Right, SignalType.Tone, 1000));

                Assert.True(calibration.IsCalibrated(Earside.Left, SignalType.Tone));
                // Earside.Both counts as calibrated here even though only the left ear has levels.
                Assert.True(calibration.IsCalibrated(Earside.Both, SignalType.Tone));
                Assert.False(calibration.IsCalibrated(Earside.Right, SignalType.Tone));
                Assert.False(calibration.IsCalibrated(Earside.Left, SignalType.Speech));

                // No time has been set on either ear yet, so GetTime gives null.
                Assert.Null(calibration.GetTime());
                calibration.SetTime(Earside.Left, new DateTime(2024, 1, 2));
                calibration.SetTime(Earside.Right, new DateTime(2024, 3, 4));
                // GetTime returns the later of the two per-ear times, March over January.
                Assert.Equal(new DateTime(2024, 3, 4), calibration.GetTime());
                calibration.SetSerial(Earside.Left, "L1");
                calibration.SetDeviceSerial(Earside.Left, "D1");
                // The environment is parsed from text; the imported copy below reads 40 back as
                // its humidity.
                calibration.SetEnvironment(Earside.Left, new EnvironmentalConditions("21 °C, 40 %"));
                calibration.CalibrationNotes = new CalibrationNotes
                {
                    Technician = new CalibrationTechnician { Name = "Tech" },
                    Equipment = { new CalibrationEquipment { Name = "Meter", Serial = "M1" } }
                };

                // The file goes under the configuration's data path, so it is removed with the
                // test configuration.
                var path = Path.Combine(config.DataPath, "DD45.cal");
                Assert.True(calibration.Export(path));
                // The calibration is created without a transducer; Import resolves the id in the
                // file to the manager's shared instance.
                var imported = new TransducerCalibration();
                Assert.True(imported.Import(path));
                Assert.Equal("DD45", imported.TransducerId);
                Assert.Same(manager.FindTransducer("DD45"), imported.Transducer);
                // The file stores levels at reduced precision, so 70.04 comes back as 70.0.
                Assert.Equal(70.0, imported.GetLevel(Earside.Left, SignalType.Tone, 1000));
                Assert.Equal("L1", imported.Serial[Earside.Left]);
                Assert.Equal("D1", imported.DeviceSerial[Earside.Left]);
                Assert.Equal(new DateTime(2024, 3, 4), imported.GetTime());
                Assert.Equal(40, imported.Environment[Earside.Left].Humidity);
                var notes = (CalibrationNotes)imported.CalibrationNotes;
                Assert.Equal("Tech", ((CalibrationTechnician)notes.Technician).Name);
                // Equipment formats as name, then "#" and serial.
                Assert.Equal("Meter, #M1", notes.Equipment.Single().ToString());
            }
        }

        /// <summary>
        /// Covers reading an old-format INI calibration, which is converted to the current version
        /// and coupler, and upgrading a calibration object in memory.
        /// </summary>
        [Fact]
        public void ImportsLegacyCalibration()
        {
            using (var config = new TestConfiguration())
            using (var manager = new TransducerManager(config))
            {
                // Legacy level entries are written in tenths of a dB, so 700 becomes 70 dB. The
                // Settings section names HA-2 as the measuring coupler and IEC60318-4 as the norm
                // coupler.
                var path = config.Write("IP30.cal", string.Join("\n",
                    "[Settings]", "Version=1.2", "Signature=OldHW", "Standard=ISO389_1", "Coupler=HA-2", "NormCoupler=IEC60318-4",
                    "[Left]", "Serial=L1", "TimeStamp=2020-01-02 03:04:05", "Environment=22 °C, 1000 hPa, 45 %",
                    "0=800", "1000=700", "2000=720", "NBNCalibration=1000:30", "SWNCalibration=20", "ExtInputCalibration=10",
                    "[Right]", "0=790", "SWNCalibration="));
                var calibration = new TransducerCalibration();
                Assert.True(calibration.Import(path));
                Assert.Equal("IP30", calibration.TransducerId);
                // The imported calibration reports version 2.0, not the 1.2 in the file.
                Assert.Equal("2.0", calibration.Version);
                Assert.Equal("OldHW", calibration.HardwareId);
                Assert.Equal(AudStandard.ISO389_1, calibration.Standard);
                Assert.Equal("L1", calibration.Serial[Earside.Left]);
                Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), calibration.GetTime());
                Assert.Equal(1000, calibration.Environment[Earside.Left].Pressure);
                // tone levels moved from the HA-2 coupler to the norm coupler: + (5.5 - 0.0) at 1 kHz
                Assert.Equal(75.5, calibration.GetLevel(Earside.Left, SignalType.Tone, 1000).Value, 6);
                // At 2 kHz, 72 dB is moved by the RETSPL difference between the two couplers,
                // +11.5 and -3.0.
                Assert.Equal(72 + 11.5 - 3.0, calibration.GetLevel(Earside.Left, SignalType.Tone, 2000).Value, 6);
                // The NBN entry "1000:30" gives 73.0 at 1 kHz, which is the raw 70 dB plus 30
                // tenths without the coupler shift applied to tones.
                Assert.Equal(73.0, calibration.GetLevel(Earside.Left, SignalType.Nbn, 1000).Value, 6);
                // The masking, noise and speech levels all start from the "0=800" base of 80 dB,
                // with per-type offsets; each expected sum spells out its terms.
                Assert.Equal(80 - 6.1 + 5.5, calibration.GetLevel(Earside.Left, SignalType.Mlb, 0).Value, 6);
                Assert.Equal(82 - 5.0, calibration.GetLevel(Earside.Left, SignalType.Swn, 0).Value, 6);
                Assert.Equal(81 - 7.5, calibration.GetLevel(Earside.Left, SignalType.Speech, 0).Value, 6);
                // no or an empty noise and speech entry: not calibrated
                Assert.Null(calibration.GetLevel(Earside.Right, SignalType.Swn, 0));
                Assert.Null(calibration.GetLevel(Earside.Right, SignalType.Speech, 0));

                // The same path is overwritten with a file that holds only a Settings section with
                // Version=2.0, and the import is expected to fail.
                File.WriteAllText(path, "[Settings]\nVersion=2.0\n");
                Assert.False(new TransducerCalibration().Import(path));
                // Upgrade works on an in-memory calibration marked as version 1.0; the FFAmp tone
                // level at 1 kHz moves from 60 to 76.2.
                var upgraded = new TransducerCalibration { TransducerId = "FFAmp", Version = "1.0" };
                upgraded.SetLevel(Earside.Both, SignalType.Tone, 1000, 60);
                LegacyCalibration.Upgrade(upgraded);
                Assert.Equal(76.2, upgraded.GetLevel(Earside.Both, SignalType.Tone, 1000).Value, 6);
            }
        }

        /// <summary>
        /// Covers transducer lookups: RETSPL by signal, coupler and standard; maximum and
        /// calibration levels by audio mode; corrections; equalization; and display names.
        /// </summary>
        [Fact]
        public void TransducerValues()
        {
            using (var config = new TestConfiguration())
            using (var manager = new TransducerManager(config))
            {
                var dd45 = (Transducer)manager.FindTransducer("DD45");
                Assert.Equal(6.0, dd45.GetRETSPL(SignalType.Tone, 1000));
                // 1250 Hz has no stored RETSPL and yields 7.0 by default; with interpolation
                // switched off the next line expects an exception.
                Assert.Equal(7.0, dd45.GetRETSPL(SignalType.Tone, 1250));
                Assert.Throws<Exception>(() => dd45.GetRETSPL(SignalType.Tone, 1250, false));
                Assert.Equal(18.5, dd45.GetRETSPL(SignalType.Speech, 500));

                var ip30 = (Transducer)manager.FindTransducer("IP30");
                Assert.Equal(0.0, ip30.GetRETSPL(AudStandard.DIN, "HA-2", SignalType.Tone, 1000));
                Assert.Equal(5.5, ip30.GetRETSPL(AudStandard.DIN, "IEC60318-4", SignalType.Tone, 1000));
                // Changing the coupler also updates the transducer's calibration CouplerId. The
                // default lookups and the RETSPL table then use the new coupler's values.
                ip30.Coupler = ip30.Couplers.Single(c => c.Id == "IEC60318-4");
                Assert.Equal("IEC60318-4", ip30.Calibration.CouplerId);
                Assert.Equal(5.5, ip30.GetRETSPL(SignalType.Tone, 1000));
                Assert.Equal(5.5, ip30.RETSPL[1000]);

                var tdh39 = (Transducer)manager.FindTransducer("TDH39");
                Assert.Equal(8.0, tdh39.GetRETSPL(SignalType.Tone, 750));
                // The standard is set on the manager, and the TDH39 value at 750 Hz then changes
                // from 8.0 to 7.5.
                manager.Standard = AudStandard.IEC;
                Assert.Equal(7.5, tdh39.GetRETSPL(SignalType.Tone, 750));

                // The maximum level depends on the audio mode; without a mode, DD45 at 500 Hz
                // reports 133.
                Assert.Equal(120, dd45.GetMaxLevel(SignalType.Tone, 4000, AudioMode.SignalDependentGain));
                Assert.Equal(133, dd45.GetMaxLevel(SignalType.Tone, 500));
                Assert.Equal(118.5, dd45.GetMaxLevel(SignalType.Speech, 1000));
                Assert.Equal(120, ip30.GetMaxLevel(SignalType.Tone, 1000, AudioMode.SignalDependentGain));
                Assert.Equal(70, dd45.GetCalibrationLevel(1000));
                // In signal-dependent level mode, the calibration level at 125 Hz is 60 plus a
                // 47.5 offset instead of the flat 70.
                Assert.Equal(60 + 47.5, dd45.GetCalibrationLevel(125, AudioMode.SignalDependentLevel));
                Assert.Equal(70, ip30.GetCalibrationLevel(1000));

                Assert.Equal(6, dd45.GetSignalCorrection(SignalType.NarrowbandNoise, 1000));
                Assert.Equal(0, dd45.GetSignalCorrection(SignalType.Tone, 1000));
                // Test corrections are interpolated linearly, so 1500 Hz gives the midpoint of 2
                // and 4, which is 3. A transducer without any test corrections gives 0.
                dd45.TestCorrections = new SortedList<int, double> { [1000] = 2, [2000] = 4 };
                Assert.Equal(3, dd45.GetTestCorrection(SignalType.Tone, 1500));
                Assert.Equal(0, tdh39.GetTestCorrection(SignalType.Tone, 1500));
                dd45.StandardCalibration = new Dictionary<SignalType, IDictionary<int, double>> { [SignalType.Tone] = new SortedList<int, double> { [1000] = 80, [2000] = 85 } };
                // The standard calibration is not interpolated: 1500 Hz gives the 1000 Hz value of
                // 80, and a signal type with no table gives null.
                Assert.Equal(80, dd45.GetStandardCalibraton(SignalType.Tone, 1500));
                Assert.Null(dd45.GetStandardCalibraton(SignalType.Speech, 0));

                var eq = new Equalization(new[] { new EqPoint(1000, 3, 1, true) });
                dd45.SpeechEqualization = new Dictionary<SpeechEqType, Equalization> { [SpeechEqType.FreeField] = eq };
                Assert.Same(eq, dd45.GetSpeechEqualization(SpeechEqType.FreeField));
                // An equalization is returned only for the type it was stored under; other types
                // and transducers without a table give null.
                Assert.Null(dd45.GetSpeechEqualization(SpeechEqType.Disabled));
                Assert.Null(tdh39.GetSpeechEqualization(SpeechEqType.FreeField));

                Assert.Equal("RadioEar DD45", dd45.LocalName);
                Assert.Equal("DD45", dd45.ShortLocalName);
                // ToString gives the full local name, while ShortLocalName gives the abbreviated
                // form.
                Assert.Equal("RadioEar B-81, forehead", manager.FindTransducer("BC81-FH").ToString());
                Assert.Equal("B-81 FH", ((Transducer)manager.FindTransducer("BC81-FH")).ShortLocalName);
            }
        }

        /// <summary>
        /// Covers calibration corrections read from JSON and INI files, including environmental
        /// terms, a microphone file, culture-independent parsing and load failures.
        /// </summary>
        [Fact]
        public void CalibrationCorrectionsFromFiles()
        {
            using (var config = new TestConfiguration())
            {
                // The environment file holds per-frequency coefficients for temperature and
                // humidity; the correction file refers to it by name.
                config.Write("Install/Data/env.json", "{ \"Temperature\": { \"1000\": 0.1 }, \"Humidity\": { \"1000\": 0.01 } }");
                config.Write("Install/Data/corr.json", "{ \"Name\": \"DD45\", \"Environment\": \"env.json\", \"Corrections\": { \"1000\": 1.5, \"2000\": 2.5 } }");
                // The empty key in CalibrationCorrectionFiles holds the list of correction files
                // to read.
                var json = new Transducer { Id = "A", CalibrationCorrectionFiles = new Dictionary<string, IList<string>> { [""] = new[] { "corr.json" } } };
                // With no environment given, 1500 Hz interpolates between 1.5 and 2.5 to give 2.0;
                // at 33 °C, the temperature term adds 1.0.
                Assert.Equal(2.0, json.GetCalibrationCorrection(SignalType.Tone, 1500, null));
                Assert.Equal(2.0 + 1.0, json.GetCalibrationCorrection(SignalType.Tone, 1500, new EnvironmentalConditions("33 °C")), 6);

                config.Write("Install/Data/corr.ini", string.Join("\n", "[Corrections]", "Name=DD45", "Microphone=mic.ini", "Environment=env.json",
                    "Current=SN1", "[SN1]", "CalibrationTime=2020-01-01", "1000=15", "2000=2.5"));
                config.Write("Install/Data/mic.ini", "[Corrections]\nVersion=2\nCurrent=M1\n[M1]\n1000=0.5\n");
                // The list starts with a file that does not exist; the expected values show that
                // it is skipped and corr.ini is used instead.
                var ini = new Transducer { Id = "B", CalibrationCorrectionFiles = new Dictionary<string, IList<string>> { [""] = new[] { "missing.ini", "corr.ini" } } };
                var culture = Thread.CurrentThread.CurrentCulture;
                // A German culture uses the comma as its decimal separator. The checks below only
                // pass if the dot-decimal values in the files are parsed independently of the
                // current culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    Assert.Equal(2.0, ini.GetCalibrationCorrection(SignalType.Tone, 1000, null), 6);
                    Assert.Equal(2.0 + 1.0 - 0.2, ini.GetCalibrationCorrection(SignalType.Tone, 1000, new EnvironmentalConditions("33 °C, 30 %")), 6);
                    // The sum includes the microphone file's 0.5 at 2000 Hz, even though that file
                    // lists only 1000 Hz.
                    Assert.Equal(2.5 + 0.5 + 1.0, ini.GetCalibrationCorrection(SignalType.Tone, 2000, new EnvironmentalConditions("33 °C")), 6);
                }
                finally
                {
                    // Restores the thread culture so that later tests run under their own
                    // settings.
                    Thread.CurrentThread.CurrentCulture = culture;
                }

                var none = new Transducer { Id = "C", CalibrationCorrectionFiles = new Dictionary<string, IList<string>> { [""] = new[] { "missing.json" } } };
                // When none of the listed files can be loaded, the exception message names the
                // transducer id.
                Assert.Equal("Cannot load calibration correction file for transducer C",
                    Assert.Throws<Exception>(() => none.GetCalibrationCorrection(SignalType.Tone, 1000, null)).Message);
                // A second call throws again, so the failed load does not leave a usable result
                // behind.
                Assert.Throws<Exception>(() => none.GetCalibrationCorrection(SignalType.Tone, 1000, null));

                // only the microphone file has corrections
                config.Write("Install/Data/nocorr.ini", "[Corrections]\nMicrophone=mic.ini\nCurrent=SN2\n[SN2]\n");
                var micOnly = new Transducer { Id = "D", CalibrationCorrectionFiles = new Dictionary<string, IList<string>> { [""] = new[] { "nocorr.ini" } } };
                // A correction file whose current section is empty is rejected, even though its
                // microphone file has values.
                Assert.Throws<Exception>(() => micOnly.GetCalibrationCorrection(SignalType.Tone, 1000, null));
            }
        }

        /// <summary>
        /// Covers the table of level offsets between hardware generations, applied to standard
        /// calibrations and to calibrations measured on other hardware.
        /// </summary>
        [Fact]
        public void CorrectsCalibrationsOfOtherHardware()
        {
            using (var config = new TestConfiguration())
            using (var manager = new TransducerManager(config, new StubHardware("StubHW", "SN1", OutputType.Air)))
            {
                // The rule maps AvantARC and StubHW as sources to StubHW and OldHW as targets,
                // with tone offsets of 1.0 from 0 Hz and 2.0 from 1000 Hz for air outputs.
                config.Write("Protected/AudCorrections.dat", "[ { \"HardwareFrom\": [ \"AvantARC\", \"StubHW\" ], \"HardwareTo\": [ \"StubHW\", \"OldHW\" ], "
                    + "\"Corrections\": [ { \"Outputs\": [ \"Air\" ], \"Offsets\": { \"Tone\": { \"0\": 1.0, \"1000\": 2.0 } } } ] } ]");

                var standard = new Dictionary<SignalType, IDictionary<int, double>> { [SignalType.Tone] = new SortedList<int, double> { [250] = 60, [1000] = 70 } };
                Assert.True(AudHardwareCorrections.CorrectForDifferentHardware("AvantARC", TransducerType.Air, standard));
                // 250 Hz has no offset point of its own, so it gets the 1.0 of the 0 Hz point, and
                // 60 becomes 61.
                Assert.Equal(61, standard[SignalType.Tone][250]);
                Assert.Equal(72, standard[SignalType.Tone][1000]);
                // Correcting from the current hardware, StubHW, reports success but leaves the
                // values unchanged. An unknown hardware id returns false.
                Assert.True(AudHardwareCorrections.CorrectForDifferentHardware("StubHW", TransducerType.Air, standard));
                Assert.Equal(72, standard[SignalType.Tone][1000]);
                Assert.False(AudHardwareCorrections.CorrectForDifferentHardware("Unknown", TransducerType.Air, standard));

                var calibration = new TransducerCalibration(manager.FindTransducer("DD45")) { HardwareId = "OldHW" };
                calibration.SetLevel(Earside.Left, SignalType.Tone, 1000, 70);
                AudHardwareCorrections.CorrectForDifferentHardware(calibration);
                // The level was recorded on OldHW, and the 2.0 offset is applied in the opposite
                // direction, so 70 becomes 68.
                Assert.Equal(68, calibration.GetLevel(Earside.Left, SignalType.Tone, 1000));

                var dd45 = (Transducer)manager.FindTransducer("DD45");
                dd45.StandardCalibration = new Dictionary<SignalType, IDictionary<int, double>> { [SignalType.Tone] = new SortedList<int, double> { [1000] = 70 } };
                // Toggling calibration mode on twice still adds the 2.0 offset only once, as the
                // final 72 shows.
                dd45.IsCalibrating = true;
                dd45.IsCalibrating = false;
                dd45.IsCalibrating = true;
                Assert.Equal("StubHW", dd45.StandardCalibrationId);
                Assert.Equal(72, dd45.GetStandardCalibraton(SignalType.Tone, 1000));
            }
        }

        /// <summary>
        /// Covers saving and restoring the map from outputs to transducers, both in binary form and
        /// as a JSON file.
        /// </summary>
        [Fact]
        public void OutputMapKeepsTransducerIds()
        {
            using (var config = new TestConfiguration())
            using (var manager = new TransducerManager(config))
            {
                var map = new TransducerOutputMap(new Dictionary<OutputType, ITransducer>
                {
                    [OutputType.Air] = manager.FindTransducer("IP30"),
                    [OutputType.Bone] = manager.FindTransducer("BC81-FH")
                });
                var copy = new TransducerOutputMap();
                // Restoring from binary resolves the saved ids to the manager's shared transducer
                // instances.
                Assert.True(copy.FromBinary(map.ToBinary()));
                Assert.Same(manager.FindTransducer("IP30"), copy.OutputMap[OutputType.Air]);
                Assert.Same(manager.FindTransducer("BC81-FH"), copy.OutputMap[OutputType.Bone]);

                var path = Path.Combine(config.DataPath, "OutputMap.dat");
                map.Export(path);
                // The exported JSON stores each transducer by its id, keyed by output name.
                Assert.Contains("\"Bone\": \"BC81-FH\"", File.ReadAllText(path));
                var imported = new TransducerOutputMap();
                Assert.True(imported.Import(path));
                Assert.Equal(map.OutputMap, imported.OutputMap);
            }
        }
    }
}
