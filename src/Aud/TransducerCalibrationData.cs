/*
 * Holds one transducer's calibration as persisted in JSON. With opt-in serialisation, only members
 * marked JsonProperty are written, so NormCouplerId is kept in memory only.
 */
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using System;
using System.Collections.Generic;


namespace Cores.Core.Aud
{
  [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
  public class TransducerCalibrationData
  {
    /// <summary>
    /// Default for Version, so newly created data counts as current.
    /// </summary>
    public const string CurrentVersion = "2.0";

    [Newtonsoft.Json.JsonProperty]
    public string TransducerId { get; set; }

    [Newtonsoft.Json.JsonProperty]
    public string Version { get; set; } = CurrentVersion;

    [Newtonsoft.Json.JsonProperty]
    public AudStandard Standard { get; set; }

    [Newtonsoft.Json.JsonProperty]
    public string CouplerId { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    public string NormCouplerId { get; set; }

    [Newtonsoft.Json.JsonProperty]
    public string HardwareId { get; set; }

    /// <summary>
    /// Getter-only collections start empty and are never null; Json.NET fills these existing
    /// instances when reading.
    /// </summary>
    [Newtonsoft.Json.JsonProperty]
    public Dictionary<Earside, string> Serial { get; } = new Dictionary<Earside, string>();

    [Newtonsoft.Json.JsonProperty]
    public Dictionary<Earside, string> DeviceSerial { get; } = new Dictionary<Earside, string>();

    /// <summary>
    /// Levels are keyed by ear side, then signal type, then an integer key such as a frequency.
    /// </summary>
    [Newtonsoft.Json.JsonProperty]
    public Dictionary<Earside, IDictionary<SignalType, IDictionary<int, double>>> Calibrations { get; } = new Dictionary<Earside, IDictionary<SignalType, IDictionary<int, double>>>();

    [Newtonsoft.Json.JsonProperty]
    public Dictionary<Earside, DateTime> TimeCalibrated { get; } = new Dictionary<Earside, DateTime>();

    [Newtonsoft.Json.JsonProperty]
    public Dictionary<Earside, IEnvironmentalConditions> Environment { get; } = new Dictionary<Earside, IEnvironmentalConditions>();

    [Newtonsoft.Json.JsonProperty]
    public ICalibrationNotes CalibrationNotes { get; set; }
  }
}
