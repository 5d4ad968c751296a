/*
 * Keeps speaker calibrations in a JSON file under the configured data path and links each output
 * type to one of them by identifier through FFSpeakerSettings. The constructor fills this instance
 * from the file and Save writes it back; lookups search the in-memory collection.
 */
using System;
using System.IO;
using System.Linq;

using Common.Config.TestSettings.Rem.Common;
using Common.Interfaces.Configuration;
using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Enums;
using Common.SuiteTools;
using Seldavex.MvvmTools.Collections;
using Seldavex.MvvmTools.Collections.Interfaces;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Cores.Core.RemHit
{
  public class SpeakerCalibrationManager : ISpeakerCalibrationManager
  {
    const string c_filePath = @"Calibration\SpeakerCalibration.json";

    readonly IConfiguration m_configuration;

    readonly FFSpeakerSettings m_ffSettings;

    readonly IObservableCollection<ISpeakerCalibration> m_speakerCalibrations = new ObservableCollection<ISpeakerCalibration>();

    public int Version { get; set; } = 1;    
    
    public SpeakerCalibrationManager(FFSpeakerSettings ffSettings, IConfiguration configuration = null)
    {
      m_ffSettings = ffSettings;
      m_configuration = configuration ?? SuiteProps.Configuration;

      // The converters map the interface types to SpeakerCalibration and SpeakerCalibrationData so
      // the JSON reader has concrete classes to create.
      JsonTools.Load(this, Path.Combine(m_configuration.DataPath, c_filePath), true,
        new JsonGenericTypeConverter<ISpeakerCalibrationData, SpeakerCalibrationData>(),
        new JsonGenericTypeConverter<ISpeakerCalibration, SpeakerCalibration>());
    }

    public void Save()
    {
      // StringEnumConverter writes enum values such as OutputType as names rather than numbers.
      JsonTools.Save(this, Path.Combine(m_configuration.DataPath, c_filePath), true, new StringEnumConverter());
    }

    public IObservableCollection<ISpeakerCalibration> SpeakerCalibrations => m_speakerCalibrations;

    public ISpeakerCalibration GetSpeakerCalibration(Guid guid)
    {
      return m_speakerCalibrations.FirstOrDefault(n => n.Guid == guid);
    }

    public ISpeakerCalibration GetSpeakerCalibration(OutputType outputType)
    {
      var guid = m_ffSettings.GetSpeakerCalibrationId(outputType);

      // No identifier stored for this output type means no calibration; a stored identifier with
      // no matching entry also yields null.
      if (guid == null)
        return null;

      return m_speakerCalibrations.FirstOrDefault(n => n.Guid == guid);
    }

    public void SetSpeakerCalibration(OutputType outputType, ISpeakerCalibration calibration)
    {
      // Only records the identifier in the settings; the calibration is not added to the
      // collection.
      m_ffSettings.SetSpeakerCalibrationId(outputType, calibration.Guid);
    }
  }
}
