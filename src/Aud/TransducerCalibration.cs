/*
 * Holds one transducer's calibration: levels keyed by earside, then signal type, then frequency,
 * plus serials, times and environmental conditions per earside, all in dictionaries of
 * TransducerCalibrationData. GetLevel and IsCalibrated read these levels, and SetLevel writes
 * them, creating the nested dictionaries as needed. Import fills the object from a JSON file or
 * else from a legacy file, and Save hands it to a storage and then commits it. The static
 * TransducerManager is shared by every instance and is used both for the transducer lookup and for
 * the legacy import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Common.SuiteTools;
using Newtonsoft.Json.Converters;

namespace Cores.Core.Aud
{
    /// <summary>The calibration of a transducer: levels per earside, signal and frequency, stored as a .cal file.</summary>
    public class TransducerCalibration : TransducerCalibrationData, ITransducerCalibration
    {
        /// <summary>
        /// Null after the parameterless constructor, and Transducer then falls back on a lookup by
        /// TransducerId.
        /// </summary>
        private readonly ITransducer m_transducer;

        public TransducerCalibration()
        {
        }

        public TransducerCalibration(ITransducer transducer)
        {
            m_transducer = transducer;
            TransducerId = transducer.Id;
        }

        /// <summary>The manager whose transducers calibrations belong to.</summary>
        public static TransducerManager TransducerManager { get; set; }

        /// <summary>
        /// Null when no transducer was given and no manager is set.
        /// </summary>
        public ITransducer Transducer => m_transducer ?? TransducerManager?.FindTransducer(TransducerId);

        public double? GetLevel(Earside earside, SignalType signal, int frequency, bool interpolate = false)
        {
            // Null when the earside or the signal has no entry. Finding the frequency, with or
            // without interpolation, is left to Transducer.FindLevel.
            if (Calibrations.TryGetValue(earside, out var signals) && signals.TryGetValue(signal, out var levels))
            {
                return Aud.Transducer.FindLevel(frequency, levels, interpolate);
            }

            return null;
        }

        /// <summary>Sets the level; null removes it.</summary>
        public void SetLevel(Earside earside, SignalType signal, int frequency, double? level)
        {
            if (!Calibrations.TryGetValue(earside, out var signals))
            {
                // These dictionaries are created on first use, so clearing a level can leave empty
                // ones behind. IsCalibrated counts those as not calibrated because it checks the
                // level count.
                Calibrations[earside] = signals = new Dictionary<SignalType, IDictionary<int, double>>();
            }

            if (!signals.TryGetValue(signal, out var levels))
            {
                signals[signal] = levels = new SortedDictionary<int, double>();
            }

            if (level.HasValue)
            {
                levels[frequency] = level.Value;
            }
            else
            {
                levels.Remove(frequency);
            }
        }

        public void SetSerial(Earside earside, string serial)
        {
            Serial[earside] = serial;
        }

        public void SetDeviceSerial(Earside earside, string serial)
        {
            DeviceSerial[earside] = serial;
        }

        public void SetTime(Earside earside, DateTime time)
        {
            TimeCalibrated[earside] = time;
        }

        public void SetEnvironment(Earside earside, IEnvironmentalConditions environment)
        {
            Environment[earside] = environment;
        }

        /// <summary>The newest calibration time, null when never calibrated.</summary>
        public DateTime? GetTime()
        {
            // The count check is needed because Max throws on an empty sequence. With several
            // earsides, the latest time wins.
            return TimeCalibrated.Count == 0 ? (DateTime?)null : TimeCalibrated.Values.Max();
        }

        /// <summary>Whether the earside has levels of the signal; for two-sided values any side counts.</summary>
        public bool IsCalibrated(Earside earside, SignalType signal)
        {
            bool HasLevels(Earside side) => Calibrations.TryGetValue(side, out var signals)
                && signals.TryGetValue(signal, out var levels) && levels.Count != 0;

            // Any other earside counts as calibrated when any stored earside has levels of the
            // signal.
            return earside == Earside.Left || earside == Earside.Right || earside == Earside.Single
                ? HasLevels(earside)
                : Calibrations.Keys.Any(HasLevels);
        }

        /// <summary>Reads a .cal file, else a legacy INI calibration.</summary>
        public bool Import(string path)
        {
            bool loaded;
            // AllowInvalid is static, so the finally block resets it even when Load throws.
            JsonTools.AllowInvalid = true;
            try
            {
                loaded = JsonTools.Load(this, path, new JsonCalibrationConverter(), new StringEnumConverter());
            }
            finally
            {
                JsonTools.AllowInvalid = false;
            }
            // The legacy reader runs only when the JSON load returned false. It needs
            // TransducerManager to be set, because Transducers is read from it without a null
            // check.
            return loaded || LegacyCalibration.LoadLegacyCalibrationFile(path, this, TransducerManager.Transducers);
        }

        public bool Export(string path)
        {
            return JsonTools.Save(this, path, true, new JsonCalibrationConverter(), new StringEnumConverter());
        }

        /// <summary>Stages the calibration in the storage.</summary>
        public bool PrepareSave(IAudiometerCalibrationStorage storage)
        {
            storage.Add(this);
            return true;
        }

        public bool Save(IAudiometerCalibrationStorage storage)
        {
            // PrepareSave always returns true here, so the storage's Save result decides the
            // outcome.
            return PrepareSave(storage) && storage.Save();
        }
    }
}
