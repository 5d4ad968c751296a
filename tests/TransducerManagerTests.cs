/*
 * Builds TransducerManager over a TestConfiguration and tests how it loads the copied descriptors
 * and finds calibration files in the configuration's folders. It also covers filtering by the
 * hardware's outputs, the output map, and choosing transducers by output, type, id or short
 * string. Hardware builds a stub device with serial SN1 and the chosen outputs, and Calibrate sets
 * a 1000 Hz tone level on the given ears. Where a test builds several managers over one
 * configuration, each is disposed before the next is built, and the next one reads what the
 * previous one saved.
 */
using System;
using System.IO;
using System.Linq;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Enums;
using Cores.Core.Aud;
using Stubs.Hardware;
using Xunit;

namespace Cores.Core.Tests
{
    public class TransducerManagerTests
    {
        /// <summary>
        /// With no outputs given, the stub offers all five: Air, Air2, Bone, FreeField and
        /// FreeField2.
        /// </summary>
        private static StubHardware Hardware(params OutputType[] outputs)
            => new StubHardware("StubHW", "SN1", outputs.Length == 0 ? new[] { OutputType.Air, OutputType.Air2, OutputType.Bone, OutputType.FreeField, OutputType.FreeField2 } : outputs);

        private static void Calibrate(ITransducer transducer, double level, params Earside[] sides)
        {
            // Casts to the concrete calibration and gives each ear the 1000 Hz tone level and a
            // calibration time.
            var calibration = (TransducerCalibration)transducer.Calibration;
            foreach (var side in sides)
            {
                calibration.SetLevel(side, SignalType.Tone, 1000, level);
                calibration.SetTime(side, new DateTime(2024, 1, 2));
            }
        }

        [Fact]
        public void LoadsDescriptorsInPriorityOrder()
        {
            using (var config = new TestConfiguration())
            using (var manager = new TransducerManager(config))
            {
                // This is the order in which the manager is expected to keep the loaded
                // descriptors.
                Assert.Equal(new[] { "DD45", "IP30", "BC81", "BC81-FH", "FF", "FFAmp", "TDH39", "TDH49", "TDH50", "HDA200", "BC71", "BC71-FH" },
                    manager.Transducers.Select(t => t.Id));

                var child = (Transducer)manager.FindTransducer("TDH50");
                Assert.Equal(TransducerType.Air, child.Type);
                // TDH50 is an air transducer whose 4000 Hz tone RETSPL is expected to be 10.5.
                Assert.Equal(10.5, child.GetRETSPL(SignalType.Tone, 4000));

                // BC81-FH names BC81 as its parent, is flagged as an adaptation, and has bone type
                // and a 1000 Hz RETSPL of 51.
                var forehead = (Transducer)manager.FindTransducer("BC81-FH");
                Assert.Equal("BC81", forehead.ParentId);
                Assert.Equal("BC81-FH", forehead.Name);
                Assert.Equal(TransducerFlags.Adaptation, forehead.Flags);
                Assert.Equal(TransducerType.Bone, forehead.Type);
                Assert.Equal(51.0, forehead.GetRETSPL(SignalType.Tone, 1000));

                Assert.Equal(6, ((Transducer)manager.FindTransducer("DD45")).NarrowbandMaskingCorrections[1000]);
            }
        }

        [Theory]
        [InlineData("{ \"Transducers\": [ ", "Cannot load transducer descriptors")]
        [InlineData("{ \"Transducers\": [] }", "Transudcer descriptors are not valid")]
        [InlineData("{ \"Transducers\": [ { \"Id\": \"A\", \"ParentId\": \"B\" } ] }", "Cannot find parent B")]
        [InlineData("{ \"Transducers\": [ { \"Id\": \"A\", \"Type\": \"Air\" } ] }", "No RETSPLs for transducer A")]
        public void BrokenDescriptorsThrowWithTheReason(string descriptors, string reason)
        {
            using (var config = new TestConfiguration())
            {
                // Overwrites the copied descriptors. Assert.Throws accepts no derived types, so
                // the constructor must throw Exception itself, with a message that names the
                // reason.
                File.WriteAllText(Path.Combine(config.ProtectedDataPath, "Transducers.dat"), descriptors);
                Assert.Contains(reason, Assert.Throws<Exception>(() => new TransducerManager(config)).Message);
            }
        }

        [Fact]
        public void HardwareFiltersTransducersLoadsCalibrationsAndOutputMap()
        {
            using (var config = new TestConfiguration())
            {
                // a version 1 calibration in the device's folder of the company data
                var old = new TransducerCalibration { TransducerId = "BC81", Version = "1.0" };
                // The version 1 file holds 90 for tone and 100 for Mlb; after loading, the test
                // expects version 2.0 with 40 and 43.9.
                old.SetLevel(Earside.Left, SignalType.Tone, 1000, 90);
                old.SetLevel(Earside.Left, SignalType.Mlb, 0, 100);
                old.Export(Path.Combine(config.CompanyDataPath, "Common", "Calibration", "SN1", "BC81.cal"));

                using (var manager = new TransducerManager(config, Hardware(OutputType.Air, OutputType.Bone)))
                {
                    // With only Air and Bone outputs, field transducers are left out.
                    Assert.DoesNotContain(manager.Transducers, t => t.Type == TransducerType.FieldTransducer);
                    var calibration = (TransducerCalibration)manager.FindTransducer("BC81").Calibration;
                    Assert.Equal("2.0", calibration.Version);
                    Assert.Equal(40, calibration.GetLevel(Earside.Left, SignalType.Tone, 1000));
                    Assert.Equal(43.9, calibration.GetLevel(Earside.Left, SignalType.Mlb, 0).Value, 6);
                    // The forehead variant shares its parent's calibration object.
                    Assert.Same(calibration, manager.FindTransducer("BC81-FH").Calibration);

                    Assert.Equal("DD45", manager.OutputMap.OutputMap[OutputType.Air].Id);
                    Assert.Equal("BC81", manager.OutputMap.OutputMap[OutputType.Bone].Id);
                    // Remapping Air here is seen by the next manager once it is given the same
                    // hardware, which then returns TDH39 for Air.
                    manager.OutputMap.OutputMap[OutputType.Air] = manager.FindTransducer("TDH39");
                }

                using (var manager = new TransducerManager(config))
                {
                    manager.Hardware = Hardware(OutputType.Air, OutputType.Bone);
                    Assert.Equal("TDH39", manager.GetTransducer(OutputType.Air).Id);
                    // BC81 still holds a left tone level, yet the transducer itself reports not
                    // calibrated.
                    Assert.True(manager.FindTransducer("BC81").IsCalibrated == false && manager.FindTransducer("BC81").Calibration.IsCalibrated(Earside.Left, SignalType.Tone));
                }
            }
        }

        [Fact]
        public void CalibrationsComeFromProtectedDataOrTheAvantFolder()
        {
            using (var config = new TestConfiguration())
            {
                var protectedCal = new TransducerCalibration { TransducerId = "IP30" };
                protectedCal.SetLevel(Earside.Right, SignalType.Tone, 1000, 70);
                // One calibration goes in the protected folder under the serial, the other in a
                // company-data folder named after the stub hardware's name.
                protectedCal.Export(Path.Combine(config.ProtectedDataPath, "Calibration", "SN1", "IP30.cal"));
                var avantCal = new TransducerCalibration { TransducerId = "TDH39" };
                avantCal.SetLevel(Earside.Right, SignalType.Tone, 1000, 71);
                avantCal.Export(Path.Combine(config.CompanyDataPath, "AvantAUDX", "AvantStubHW", "TDH39.cal"));

                using (var manager = new TransducerManager(config, Hardware()))
                {
                    // While the protected folder holds a file for the device, the company-data
                    // file is not read; after that file is deleted, TDH39 gets its 71 from there.
                    Assert.True(manager.FindTransducer("IP30").Calibration.IsCalibrated(Earside.Right, SignalType.Tone));
                    Assert.False(manager.FindTransducer("TDH39").Calibration.IsCalibrated(Earside.Right, SignalType.Tone));
                }

                File.Delete(Path.Combine(config.ProtectedDataPath, "Calibration", "SN1", "IP30.cal"));
                using (var manager = new TransducerManager(config, Hardware()))
                {
                    Assert.Equal(71, ((TransducerCalibration)manager.FindTransducer("TDH39").Calibration).GetLevel(Earside.Right, SignalType.Tone, 1000));
                }
            }
        }

        [Fact]
        public void LooksUpTransducers()
        {
            using (var config = new TestConfiguration())
            using (var manager = new TransducerManager(config, Hardware()))
            {
                // The Masking flag added to Air still resolves to DD45. FindTransducer ignores
                // case, and an unknown id gives null.
                Assert.Equal("DD45", manager.GetTransducer(OutputType.Air | OutputType.Masking).Id);
                Assert.Equal("BC81", manager.GetTransducer(TransducerType.Bone).Id);
                Assert.Equal("FFAmp", manager.GetTransducer(OutputType.FreeField2).Id);
                Assert.Equal("HDA200", manager.FindTransducer("hda200").Id);
                Assert.Null(manager.FindTransducer("none"));

                // Before any calibration, the defaults are DD45 for Air and IP30 for Air2.
                Assert.Equal("DD45", manager.GetDefaultTransducer(TransducerType.Air).Id);
                Assert.Equal("IP30", manager.GetDefaultTransducer(OutputType.Air2).Id);
                Calibrate(manager.FindTransducer("TDH39"), 70, Earside.Left, Earside.Right);
                Calibrate(manager.FindTransducer("FF"), 70, Earside.Both);
                // Once TDH39 is calibrated on both ears it becomes the Air default, and FF,
                // calibrated for Both, becomes the FreeField default; IP30 stays the Air2 default.
                Assert.Equal("TDH39", manager.GetDefaultTransducer(TransducerType.Air).Id);
                Assert.Equal("FF", manager.GetDefaultTransducer(OutputType.FreeField).Id);
                Assert.Equal("IP30", manager.GetDefaultTransducer(OutputType.Air2).Id);

                // Short strings map to ids, with "Undefined" for an unknown one; the transducer
                // lookup also uses the type, so B72 with Bone gives BC71.
                Assert.Equal("BC81", manager.GetTransducerIdFromNoahString("B81"));
                Assert.Equal("DD45", manager.GetTransducerIdFromNoahString("DD45"));
                Assert.Equal("Undefined", manager.GetTransducerIdFromNoahString("X1"));
                Assert.Equal("BC71", manager.GetTransducerFromNoahString("B72", TransducerType.Bone, TransducerSubType.Default).Id);
                // An unknown string with the Insert subtype gives a new air transducer with the id
                // Insert, which the manager does not list.
                var unknown = manager.GetTransducerFromNoahString("X1", TransducerType.Undefined, TransducerSubType.Insert);
                Assert.Equal("Insert", unknown.Id);
                Assert.Equal(TransducerType.Air, unknown.Type);
                Assert.Null(manager.FindTransducer(unknown.Id));
            }
        }

        [Fact]
        public void SavedCalibrationIsSeenUntilDeleted()
        {
            using (var config = new TestConfiguration())
            {
                using (var manager = new TransducerManager(config, Hardware()))
                {
                    var transducer = manager.FindTransducer("DD45");
                    Calibrate(transducer, 85.5, Earside.Left, Earside.Right);
                    // Writes the file that the second manager loads, and DeleteCalibration removes
                    // it, so the third manager finds DD45 uncalibrated.
                    manager.SaveCalibration(transducer.Calibration);
                }

                using (var manager = new TransducerManager(config, Hardware()))
                {
                    var transducer = manager.FindTransducer("DD45");
                    Assert.True(transducer.IsCalibrated);
                    Assert.Equal(85.5, ((TransducerCalibration)transducer.Calibration).GetLevel(Earside.Right, SignalType.Tone, 1000));
                    manager.DeleteCalibration(transducer.Calibration);
                }

                using (var manager = new TransducerManager(config, Hardware()))
                {
                    Assert.False(manager.FindTransducer("DD45").IsCalibrated);
                }
            }
        }
    }
}
