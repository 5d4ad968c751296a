/*
 * Imports a version 1.x calibration from an INI file into a TransducerCalibration and converts its
 * levels to version 2.0. LoadLegacyCalibrationFile reads header fields from the Settings section.
 * For each ear-side section present, it parses tone and key-0 Mlb levels first, then NBN, SWN and
 * speech levels as offsets on top of them. Upgrade then applies shifts by transducer id prefix and
 * fixed reductions to key-0 levels. For version 1.2 files with differing couplers, it also applies
 * a coupler RETSPL correction. Every parsed level is divided by 10.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Enums;
using Seldavex.MvvmTools.Helpers.Implementations;
using Seldavex.MvvmTools.Collections.Interfaces;
using Common.Interfaces.Core.Common;
using Cores.Core.Common;


namespace Cores.Core.Aud
{
  public class LegacyCalibration
  {
    public static bool LoadLegacyCalibrationFile(string path, TransducerCalibration cal, IObservableCollection<ITransducer> transducers)
    {
      if (!File.Exists(path))
      {
        return false;
      }

      var iniFile = new IniSection(path, "Settings");

      var version = iniFile.ReadString("Version");
      // Accepts only versions 1.0 to 1.2; anything else rejects the file before cal is written.
      if (!Version.TryParse(version, out var v) || v.Major != 1 || v.Minor > 2)
      {
        return false;
      }

      cal.Version = version;

      cal.HardwareId = iniFile.ReadString("Signature");
      var id = Path.GetFileNameWithoutExtension(path);
      // The file name without extension must match a transducer's Id, or else its Name; otherwise
      // the file is rejected, though Version and HardwareId are already set on cal.
      var transducer = transducers.FirstOrDefault(t => t.Id == id) ?? transducers.FirstOrDefault(t => t.Name == id);
      if (transducer == null)
      {
        return false;
      }

      cal.TransducerId = transducer.Id;

      var str = iniFile.ReadString("Standard");
      // An unrecognised Standard leaves cal.Standard unchanged.
      if (Enum.TryParse<AudStandard>(str, out var standard))
      {
        cal.Standard = standard;
      }

      cal.CouplerId = iniFile.ReadString("Coupler");
      cal.NormCouplerId = iniFile.ReadString("NormCoupler");

      // Parallel arrays: the section name at index j maps to the ear side at index j; absent
      // sections are skipped.
      var sections = new[] { "Left", "Right", "Single" };
      var earsides = new[] { Earside.Left, Earside.Right, Earside.Single };
      for (var j = 0; j < sections.Length; j++)
      {
        var earsideSection = new IniSection(iniFile, sections[j]);
        if (!earsideSection.Exists())
        {
          continue;
        }

        var earside = earsides[j];
        cal.SetSerial(earside, earsideSection.ReadString("Serial"));
        cal.SetDeviceSerial(earside, earsideSection.ReadString("DeviceSerial"));
        var value = earsideSection.ReadString("TimeStamp");
        if (!string.IsNullOrEmpty(value) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
          cal.SetTime(earside, time);
        }

        value = earsideSection.ReadString("Environment");
        if (!string.IsNullOrEmpty(value))
        {
          cal.SetEnvironment(earside, new EnvironmentalConditions(value));
        }

        //Tone settings

        ParseTone(earsideSection.ReadSection(1024), earside, cal);
        // ParseTone must run first: NBN levels are offsets from tone levels, and SWN and speech
        // levels are offsets from the key-0 Mlb level.
        ParseNBN(earsideSection.ReadString("NBNCalibration"), earside, cal);
        ParseSWN(earsideSection.ReadString("SWNCalibration"), earside, cal);
        ParseSpeech(earsideSection.ReadString("ExtInputCalibration"), earside, cal);

      }

      // Upgrade also sets Version to 2.0.
      Upgrade(cal);

      return true;
    }

    /// <summary>
    /// Entries are comma-separated key:value pairs. Example: "500:25" with a tone level of 12.3 at
    /// 500 gives NBN 12.3 + 2.5 = 14.8. Keys without a tone level are skipped, and an entry Convert
    /// cannot parse throws.
    /// </summary>
    private static void ParseNBN(string nbnString, Earside earside, TransducerCalibration cal)
    {
      if (string.IsNullOrEmpty(nbnString))
      {
        return;
      }

      var entries = nbnString.Split(',');
      foreach (var entry in entries)
      {
        var parts = entry.Split(':');
        var key = Convert.ToInt32(parts[0]);
        var toneLevel = cal.GetLevel(earside, SignalType.Tone, key, true);
        if (!toneLevel.HasValue)
        {
          continue;
        }
        var level = toneLevel.Value + Convert.ToDouble(parts[1], CultureInfo.InvariantCulture) / 10.0;
        cal.SetLevel(earside, SignalType.Nbn, key, level);
      }
    }

    private static void ParseSWN(string swnString, Earside earside, TransducerCalibration cal)
    {
      if (string.IsNullOrEmpty(swnString))
      {
        return;
      }

      // A missing Mlb level counts as 0, so "45" alone gives an SWN level of 4.5.
      var level = cal.GetLevel(earside, SignalType.Mlb, 0, true).GetValueOrDefault() + Convert.ToDouble(swnString, CultureInfo.InvariantCulture) / 10.0;
      cal.SetLevel(earside, SignalType.Swn, 0, level);
    }

    private static void ParseSpeech(string spString, Earside earside, TransducerCalibration cal)
    {
      if (string.IsNullOrEmpty(spString))
      {
        return;
      }

      var level = cal.GetLevel(earside, SignalType.Mlb, 0, true).GetValueOrDefault() + Convert.ToDouble(spString, CultureInfo.InvariantCulture) / 10.0;
      cal.SetLevel(earside, SignalType.Speech, 0, level);
    }

    /// <summary>
    /// Each entry is split at '='; only entries with an integer key and a numeric value are used.
    /// "1000=123" sets Tone at 1000 to 12.3, while key 0 sets the Mlb level.
    /// </summary>
    private static void ParseTone(IList<string> calStrings, Earside earside, TransducerCalibration cal)
    {
      foreach (var s in calStrings)
      {
        var parts = s.Split('=');
        if (!int.TryParse(parts[0], out var f))
        {
          continue;
        }
        if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var level))
        {
          continue;
        }

        level /= 10;
        if (f == 0)
        {
          cal.SetLevel(earside, SignalType.Mlb, f, level);
        }
        else
        {
          cal.SetLevel(earside, SignalType.Tone, f, level);
        }
      }
    }



    //-------------------------------------------------------------------------

    public static void Upgrade(TransducerCalibration cal)
    {
      // Version must parse. Data at major version 2 or later is left untouched, so a second call
      // does nothing once Version is 2.0.
      var version = Version.Parse(cal.Version);
      if (version.Major >= 2)
      {
        return;
      }

      // Ids starting with BC get -50.0 and ids starting with FF get +16.2 on every level of every
      // ear side and signal type; other ids get no shift.
      var transId = cal.TransducerId.ToUpper();
      var hOffset = 0d;
      if( transId.IndexOf("BC")==0)
      {
        hOffset = -50.0;
      }
      else if (transId.IndexOf("FF") == 0)
      {
        if (transId.IndexOf("FFA") == 0)
        {
          hOffset = 16.2;
        }
        else
        {
          hOffset = 16.2;
        }
      }
      if (hOffset != 0.0d)
      {
        foreach (var cals in cal.Calibrations.Values)
        {
          foreach (var pair in cals)
          {
            foreach (var key in pair.Value.Keys.ToList())
            {
              pair.Value[key] += hOffset;
            }
          }
        }
      }

      // Fixed reductions on the key-0 Mlb, SWN and speech levels, after the prefix shift. Example:
      // an Mlb level of 30.0 on a BC transducer ends at 30.0 - 50.0 - 6.1 = -26.1.
      var earsides = new[] { Earside.Left, Earside.Right, Earside.Single };
      foreach (var earside in earsides)
      {
        var v = cal.GetLevel(earside, SignalType.Mlb, 0);
        if (v.HasValue)
        {
          cal.SetLevel(earside, SignalType.Mlb, 0, v - 6.1);
        }

        v = cal.GetLevel(earside, SignalType.Swn, 0);
        if (v.HasValue)
        {
          cal.SetLevel(earside, SignalType.Swn, 0, v - 5.0);
        }

        v = cal.GetLevel(earside, SignalType.Speech, 0);
        if (v.HasValue)
        {
          cal.SetLevel(earside, SignalType.Speech, 0, v - 7.5);
        }
      }

      // Only version 1.2 data with two different coupler ids gets this step. Each tone level moves
      // by the norm coupler's ISO389_1 RETSPL minus the calibration coupler's at that frequency;
      // for example, 9.0 - 7.5 adds 1.5.
      if (version.Minor >= 2
          && !string.IsNullOrEmpty(cal.CouplerId) && !string.IsNullOrEmpty(cal.NormCouplerId)
          && !cal.CouplerId.Equals(cal.NormCouplerId, StringComparison.InvariantCultureIgnoreCase))
      {
        var t = cal.Transducer;

        foreach (var earside in earsides)
        {
          if (cal.Calibrations.TryGetValue(earside, out var cals) && cals.TryGetValue(SignalType.Tone, out var vals))
          {
            foreach (var freq in vals.Keys.ToArray())
            {
              var couplerRetspl = t.GetRETSPL(AudStandard.ISO389_1, cal.CouplerId, SignalType.Tone, freq);
              var normRetspl = t.GetRETSPL(AudStandard.ISO389_1, cal.NormCouplerId, SignalType.Tone, freq);
              vals[freq] += normRetspl - couplerRetspl;
            }
          }

          // Mlb levels use the 1000 Hz tone RETSPL difference for every key.
          if (cal.Calibrations.TryGetValue(earside, out var cals2) && cals2.TryGetValue(SignalType.Mlb, out var vals2))
          {
            foreach (var freq in vals2.Keys.ToArray())
            {
              var couplerRetspl = t.GetRETSPL(AudStandard.ISO389_1, cal.CouplerId, SignalType.Tone, 1000);
              var normRetspl = t.GetRETSPL(AudStandard.ISO389_1, cal.NormCouplerId, SignalType.Tone, 1000);
              vals2[freq] += normRetspl - couplerRetspl;
            }
          }
        }
      }

      // Marks the data as converted, so the early return above applies on any later call.
      cal.Version = "2.0";
    }
  }
}
