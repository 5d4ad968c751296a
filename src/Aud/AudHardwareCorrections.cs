/*
 * Adjusts calibration levels measured on one hardware so they suit the hardware now in use, using
 * offset tables read once from AudCorrections.dat. Both public methods return early when the two
 * hardware ids match. Otherwise they load the table and apply every entry whose from/to lists pair
 * the two ids in either order. A forward pairing adds the entry's offsets and a reversed pairing
 * subtracts them. The private overload changes one signal-type dictionary in place, and offsets
 * from several matching entries add up.
 */
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Enums;
using Common.SuiteTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.IO;
using System.Linq;
using System.Windows;
using Common.Interfaces.Core.Common;


namespace Cores.Core.Aud
{
  public class AudHardwareCorrections
  {
    //--------------------------------------------------------------------------

    static List<AudHardwareCorrection> m_corrections;

    //--------------------------------------------------------------------------

    private class AudHardwareCorrection
    {
      /// <summary>
      /// One offset table, used only for outputs whose transducer type matches; offsets are keyed
      /// by signal type, then by integer level key.
      /// </summary>
      public class Correction
      {
        public IList<OutputType> Outputs { get; set; }

        public IDictionary<SignalType, IDictionary<int, double>> Offsets { get; set; }
      }

      //-----------------------------------------------------------------------

      public IList<string> HardwareFrom { get; set; }

      public IList<string> HardwareTo { get; set; }

      public IList<Correction> Corrections { get; set; }
    }

    //--------------------------------------------------------------------------

    static void CorrectForDifferentHardware(AudHardwareCorrection correction, TransducerType transducerType, int direction, IDictionary<SignalType, IDictionary<int, double>> calibration)
    {
      foreach (var cor in correction.Corrections)
      {
        if (!cor.Outputs.Any(o => o.TransducerType() == transducerType))
        {
          continue;
        }



        foreach (var pair in calibration)
        {
          if (!cor.Offsets.TryGetValue(pair.Key, out var offset))
          {
            continue;
          }

          // The key-0 lookup is the fallback for any level key whose own lookup yields null.
          var broadbandOffset = Transducer.FindLevel(0, offset, false);

          // Loops over a copy because values are written back into the same dictionary. Example:
          // 20.0 at key 1000 with offset 2.5 becomes 22.5 for direction 1 and 17.5 for -1; keys
          // with neither offset stay unchanged.
          foreach (var level in pair.Value.ToList())
          {
            var val = Transducer.FindLevel(level.Key, offset, true);

            if (val != null)
            {
              pair.Value[level.Key] = level.Value + (double)val * direction;
            }
            else if (broadbandOffset != null)
            {
              pair.Value[level.Key] = level.Value + (double)broadbandOffset * direction;
            }
          }
        }
      }

    }

    //--------------------------------------------------------------------------

    static private bool Load()
    {
      if (m_corrections == null)
      {
        m_corrections = new List<AudHardwareCorrection>();
        if (!JsonTools.Load(m_corrections, Path.Combine(SuiteProps.Configuration.ProtectedDataPath, "AudCorrections.dat"), new[] { new StringEnumConverter() }))
        {
          if (JsonTools.LastException != null)
          {
            SuiteProps.ErrorMessageBox($"Error in AudCorrections.dat\n\n{JsonTools.LastException.Message}");
          }
        }
      }

      // True only when at least one entry was loaded; the error box appears only if the loader
      // recorded an exception.
      return m_corrections.Count != 0;
    }

    //--------------------------------------------------------------------------

    public static bool CorrectForDifferentHardware(string calibrationHardwareId, TransducerType transducerType, IDictionary<SignalType, IDictionary<int, double>> calibration)
    {
      // Same hardware needs no correction and counts as success.
      if (calibrationHardwareId == TransducerManager.Hardware.Id)
      {
        return true;
      }

      if (!Load())
      {
        return false;
      }

      var corrected = false;
      foreach (var c in m_corrections)
      {
        var correct = false;
        var direction = 1;
        // Calibration hardware listed as source means add; current hardware listed as source means
        // subtract (direction -1).
        if (c.HardwareFrom.Any(x => x == calibrationHardwareId) && c.HardwareTo.Any(x => x == TransducerManager.Hardware.Id))
        {
          correct = true;
        }
        else if (c.HardwareFrom.Any(x => x == TransducerManager.Hardware.Id) && c.HardwareTo.Any(x => x == calibrationHardwareId))
        {
          correct = true;
          direction = -1;
        }

        if (correct)
        {
          CorrectForDifferentHardware(c, transducerType, direction, calibration);
          corrected = true;
        }
      }

      // True only if some entry matched.
      return corrected;
    }

    private static TransducerManager TransducerManager => TransducerCalibration.TransducerManager;

    //--------------------------------------------------------------------------

    public static void CorrectForDifferentHardware(TransducerCalibration calibration)
    {
      if (calibration.HardwareId == TransducerCalibration.TransducerManager.Hardware.Id)
      {
        return;
      }

      if (!Load())
      {
        return;
      }

      foreach (var c in m_corrections)
      {
        var correct = false;
        var direction = 1;
        if (c.HardwareFrom.Any(x => x == calibration.HardwareId) && c.HardwareTo.Any(x => x == TransducerManager.Hardware.Id))
        {
          correct = true;
        }
        else if (c.HardwareFrom.Any(x => x == TransducerManager.Hardware.Id) && c.HardwareTo.Any(x => x == calibration.HardwareId))
        {
          correct = true;
          direction = -1;
        }

        if (correct)
        {
          // The same entry is applied to every signal-type dictionary in Calibrations.
          foreach (var pair in calibration.Calibrations)
          {
            CorrectForDifferentHardware(c, calibration.Transducer.Type, direction, pair.Value);
          }
        }
      }
    }
  }
}
