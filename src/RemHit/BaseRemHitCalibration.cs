/*
 * Holds microphone calibration data for each ear and microphone type, and saves or loads it as
 * JSON files or bytes. Getters read the Calibration dictionary and return null or 0 when an entry
 * is missing. Setters go through EnsureData, which creates missing ear or microphone entries on
 * demand. Every lookup passes the microphone type through TranslateMicType, so a subclass can map
 * several types onto one stored key. The module id comes from which calibration interface the
 * concrete type implements, and Import checks it again.
 */
namespace Cores.Core.RemHit
{
   using global::Common.Interfaces.Core.Common;
   using global::Common.Interfaces.Enums;
   using global::Common.Interfaces.Hardware;
   using global::Common.SuiteTools;

   using Newtonsoft.Json;
   using Newtonsoft.Json.Converters;

   using System;
   using System.Collections.Generic;
   using System.Linq;

   public class BaseRemHitCalibration : IRemHitCalibration, IRemHitHardwareOffsets
   {
      [JsonProperty(Order = -1000, Required = Required.Always)]
      public IDictionary<Earside, RemHitCalibrationData> Calibration { get; set; } = new Dictionary<Earside, RemHitCalibrationData>();
      [JsonIgnore]  public virtual bool SupportSerial { get; protected set; } = true;

      public BaseRemHitCalibration(double baseRefOffset, double baseProbeOffset)
      {
         BaseRefOffset = baseRefOffset;
         BaseProbeOffset = baseProbeOffset;
         // GetModuleId throws unless the runtime type implements IRemCalibration or
         // IHitCalibration, so a subclass implementing neither cannot be constructed.
         ModuleId = GetModuleId();
      }

      /// <summary>
      /// Newtonsoft writes properties in ascending Order, so ModuleId comes before Calibration
      /// (Order -1000) in the output.
      /// </summary>
      [JsonProperty(Order = Int32.MinValue)]
      public ModuleId ModuleId { get; private set; }

      /// <summary>
      /// IsValid loops over indexes 0 to NumberOfSides - 1 and casts each index straight to
      /// Earside.
      /// </summary>
      [JsonIgnore]
      protected virtual int NumberOfSides => 2;

      protected virtual RemHitCalibrationType TranslateMicType(RemHitCalibrationType micType) => micType;

      #region IRemHitHardwareOffsets Members

      [JsonIgnore] public virtual double BaseRefOffset { get; }
      [JsonIgnore] public virtual double BaseProbeOffset { get; }
      #endregion IRemHitHardwareOffsets Members

      #region IRemHitCalibration Members

      /// <summary>
      /// Returns null when the ear entry or the microphone entry is absent, and also when a null
      /// was stored for that microphone.
      /// </summary>
      public virtual RemHitMicrophoneData? GetData(Earside earside, RemHitCalibrationType micType)
      {
         if (!Calibration.TryGetValue(earside, out var cal)) return null;
         if (!cal.Data.TryGetValue(TranslateMicType(micType), out var data)) return null;
         return data;
      }
      public void SetData(Earside earside, RemHitCalibrationType micType, RemHitMicrophoneData? micData)
      {
         var cal = EnsureData(earside);
         // A null micData is stored as a key with a null value; IsValid uses ContainsKey, so such
         // a key still counts as present.
         cal.Data[TranslateMicType(micType)] = micData;
      }

      public virtual string? GetDeviceSerial(Earside earside)
      {
         if (!Calibration.TryGetValue(earside, out var cal)) return null;
         return cal.DeviceSerial;
      }
      public virtual void SetDeviceSerial(Earside earside, string? serial)
      {
         var cal = EnsureData(earside);
         cal.DeviceSerial = serial;
      }
      public virtual void SetSerial(Earside earside, RemHitCalibrationType micType, string? serial)
      {
         var cal = EnsureData(earside, micType);
         cal.Serial = serial;
      }
      public virtual string? GetSerial(Earside earside, RemHitCalibrationType micType) => GetData(earside, micType)?.Serial;

      public virtual bool SetCalValue(Earside earside, RemHitCalibrationType micType, double value)
      {
         var cal = EnsureData(earside, micType);
         // The comparison is an exact double equality; returning false tells the caller that
         // nothing changed.
         if (cal.Value == value) return false;
         cal.Value = value;
         return true;
      }
      /// <summary>
      /// A missing ear or microphone reads as 0, which looks the same as a stored 0.
      /// </summary>
      public virtual double GetCalValue(Earside earside, RemHitCalibrationType micType) => GetData(earside, micType)?.Value ?? 0;

      public virtual void SetCalibrationTime(Earside earside, RemHitCalibrationType micType, DateTime? time)
      {
         var cal = EnsureData(earside, micType);
         cal.CalibrationTime = time;
      }
      public virtual DateTime? GetCalibrationTime(Earside earside, RemHitCalibrationType micType) => GetData(earside, micType)?.CalibrationTime;

      public virtual GainPoint[]? GetReferenceCurve(Earside earside)
      {
         if (!Calibration.TryGetValue(earside, out var cal)) return null;
         return cal.ReferenceCurve;
      }
      public virtual void SetReferenceCurve(Earside earside, GainPoint[]? referenceCurve)
      {
         var cal = EnsureData(earside);
         cal.ReferenceCurve = referenceCurve;
      }

      protected virtual RemHitCalibrationData CreateCalibrationData() => new();

      /// <summary>
      /// For each side index that earside includes, the ear entry must exist and hold both the BTE
      /// and ITE keys after translation. With the Binaural default, both sides are checked.
      /// </summary>
      public virtual bool IsValid(Earside earside = Earside.Binaural)
      {
         for (var i = 0; i < NumberOfSides; ++i)
            if (earside.Includes(i))
            {
               if (!Calibration.TryGetValue((Earside)i, out var data) || data == null) return false;
               if (!data.Data.ContainsKey(TranslateMicType(RemHitCalibrationType.BTE)) || !data.Data.ContainsKey(TranslateMicType(RemHitCalibrationType.ITE))) return false;
            }
         return true;
      }

      private RemHitCalibrationData EnsureData(Earside earside)
      {
         // A null stored under the ear key is replaced by a fresh object from
         // CreateCalibrationData, which subclasses can override.
         if (Calibration.TryGetValue(earside, out var cal) && cal != null) return cal;
         Calibration[earside] = CreateCalibrationData();
         return Calibration[earside];
      }
      private RemHitMicrophoneData EnsureData(Earside earside, RemHitCalibrationType micType)
      {
         var cal = EnsureData(earside);
         // The type is translated once here, so the key written matches the key GetData later
         // looks up.
         micType = TranslateMicType(micType);
         if (cal.Data.TryGetValue(micType, out var data) && data != null) return data;
         cal.Data[micType] = new RemHitMicrophoneData();
         return cal.Data[micType];
      }

      public void OnCalibrationSaved(IHardware hardware, object? data)
      {
         var notifier = SuiteProps.Resolve<INotifyHardwareChanged>();
         // When no INotifyHardwareChanged is registered, the notification is silently skipped.
         notifier?.OnHardwareChanged(this, new HardwareChangedEventArgs(GetModuleId(), hardware, data));
      }

      public event Action<Earside, RemHitCalibrationType>? CalibrationChanged;
      /// <summary>
      /// Handlers receive the translated microphone type, not the one the caller passed.
      /// </summary>
      public void OnCalibrationChanged(Earside earside, RemHitCalibrationType micType) => CalibrationChanged?.Invoke(earside, TranslateMicType(micType));

      public virtual void Clear(Earside earside)
      {
         if (earside.IsBinaural())
         {
            // Binaural is split into Left and Right, and each side raises its own change event.
            Clear(Earside.Left); Clear(Earside.Right);
            return;
         }
         if (Calibration?.ContainsKey(earside) ?? false)
         {
            Calibration.Remove(earside);
            // The zero microphone type value is passed because the whole ear entry was removed
            // rather than one microphone.
            OnCalibrationChanged(earside, 0);
         }
      }

      private ModuleId GetModuleId()
      {
         if (this is IRemCalibration) return ModuleId.SuiteRem;
         if (this is IHitCalibration) return ModuleId.SuiteHit;
         throw (new InvalidOperationException("RemHitCalibration: Invaid device type"));
      }

      public virtual bool Export(string path)
      {
         // Export uses precision argument 1, while ToBinary uses 2.
         return JsonTools.Save(this, path, JsonTools.Flags.Json | JsonTools.Flags.Common, new StringEnumConverter(), new JsonNumberPrecisionConverter(1));
      }
      protected void SaveTelemetry(string tag, string action, IHardware hardware)
      {
         var telemetry = SuiteProps.Resolve<ITelemetryControl>();
         if (telemetry == null) return;
         var data = new List<(string name, object? value)>(1)
         {
            ("Hardware", telemetry.ToDictionary(hardware.Id, hardware.Device.Serial)),
         };
         foreach (var earside in Calibration)
         {
            var earTag = earside.Key.ToString();
            // For each ear, a serial is taken only from the first non-null microphone. It is added
            // only when it differs from the hardware's device serial. For example, Left with BTE
            // serial A on hardware with serial B adds (LeftSerial, A) and then (LeftBTE, value).
            var serialSaved = false;
            foreach (var mic in earside.Value.Data)
            {
               if (mic.Value == null) continue;
               var micTag = mic.Key.ToString();
               if (!serialSaved)
               {
                  if (!Equals(mic.Value.Serial, hardware.Device.Serial)) data.Add((earTag + "Serial", mic.Value.Serial));
                  serialSaved = true;
               }
               data.Add((earTag + micTag, mic.Value.Value));
            }
         }
         // The event name is the tag with "Calibration" appended, and action is passed through
         // unchanged.
         telemetry.Event(tag + "Calibration", action, data);
      }
      public virtual bool Import(string path)
      {
         // Load fills this instance in place, so ModuleId holds the file's value. A mismatch with
         // the runtime-derived id then throws instead of returning false, after the data has
         // already been loaded.
         if (!JsonTools.Load(this, path, new StringEnumConverter())) return false;
         if (!Equals(ModuleId, GetModuleId())) throw (new InvalidOperationException("RemHitCalibration: Invaid device type"));
         return true;
      }
      public virtual byte[]? ToBinary()
      {
         if (JsonTools.Save(this, out var data, new StringEnumConverter(), new JsonNumberPrecisionConverter(2))) return data;
         return null;
      }
      /// <summary>
      /// Unlike Import, FromBinary does not compare the loaded ModuleId with the runtime type.
      /// </summary>
      public virtual bool FromBinary(byte[] data) => JsonTools.Load(this, data, JsonTools.Flags.None, new StringEnumConverter());
      #endregion IRemHitCalibration Members
   }
}
