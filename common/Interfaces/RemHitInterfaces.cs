/*
 * Declares the contracts of the measurement modules: per-ear microphone calibration with serials,
 * values, times and a reference curve, hardware offsets, telemetry, and the level regulator, test
 * signal, FFT and measurement streams. Calibration is addressed by earside and microphone type,
 * the type being the key of RemHitCalibrationData.Data. Measurement results arrive through events
 * that pass the earside together with the data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;

namespace Common.Interfaces.Core.Common
{
    public interface IRemHitHardwareOffsets
    {
        double BaseRefOffset { get; }
        double BaseProbeOffset { get; }
    }

    public interface IRemHitCalibration
    {
        RemHitMicrophoneData GetData(Earside earside, RemHitCalibrationType micType);
        void SetData(Earside earside, RemHitCalibrationType micType, RemHitMicrophoneData micData);
        string GetDeviceSerial(Earside earside);
        void SetDeviceSerial(Earside earside, string serial);
        void SetSerial(Earside earside, RemHitCalibrationType micType, string serial);
        string GetSerial(Earside earside, RemHitCalibrationType micType);
        bool SetCalValue(Earside earside, RemHitCalibrationType micType, double value);
        double GetCalValue(Earside earside, RemHitCalibrationType micType);
        void SetCalibrationTime(Earside earside, RemHitCalibrationType micType, DateTime? time);
        DateTime? GetCalibrationTime(Earside earside, RemHitCalibrationType micType);
        GainPoint[] GetReferenceCurve(Earside earside);
        void SetReferenceCurve(Earside earside, GainPoint[] referenceCurve);
        /// <summary>
        /// Callers that leave out the earside pass Binaural.
        /// </summary>
        bool IsValid(Earside earside = Earside.Binaural);
        void OnCalibrationSaved(IHardware hardware, object data);
        /// <summary>
        /// Raised with the earside and microphone type that changed; OnCalibrationChanged takes the
        /// same pair.
        /// </summary>
        event Action<Earside, RemHitCalibrationType> CalibrationChanged;
        void OnCalibrationChanged(Earside earside, RemHitCalibrationType micType);
        void Clear(Earside earside);
        bool Export(string path);
        bool Import(string path);
        byte[] ToBinary();
        bool FromBinary(byte[] data);
    }

    /// <summary>Marks the REM module's calibration.</summary>
    public interface IRemCalibration
    {
    }

    /// <summary>Marks the HIT module's calibration.</summary>
    public interface IHitCalibration
    {
    }

    public interface ITelemetryControl
    {
        /// <summary>The hardware's identification as telemetry data.</summary>
        IDictionary<string, object> ToDictionary(string id, string serial);
        /// <summary>
        /// Data is a sequence of name/value tuples rather than a dictionary, so names may repeat
        /// and their order is kept.
        /// </summary>
        void Event(string tag, string action, IEnumerable<(string name, object value)> data);
    }
}

namespace Common.Interfaces.Core.RemHit
{
    public interface ILevelRegulator : INotifyPropertyChanged
    {
        /// <summary>
        /// Mode, state and process state are separate settable properties, and changes are
        /// announced through INotifyPropertyChanged.
        /// </summary>
        double TargetLevel { get; set; }
        LevelRegulatorMode Mode { get; set; }
        RegulationState State { get; set; }
        RegulationProcessState ProcessState { get; set; }
    }

    public interface ITestSignal : INotifyPropertyChanged
    {
        double Level { get; set; }
        double MinLevel { get; }
        double MaxLevel { get; }
        double Latency { get; }
        bool CanCalibrate { get; }
        bool IsCalibrating { get; set; }
        bool IsPlaying { get; set; }
        SignalType SignalType { get; }
    }

    public interface IFftControl
    {
        double Latency { get; }
        IHardware Hardware { get; }
        double TransformsPerSecond { get; }
    }

    public interface IMeasurement
    {
        /// <summary>
        /// Each batch carries the earside and the spectrum as ProbePoint values with reference and
        /// probe levels.
        /// </summary>
        event Action<Earside, ProbePoint[]> NewDataAvailable;
    }

    public interface IRmsMeasurement
    {
        event Action<Earside, double, double> NewRmsValuesAvailable;
    }

    public interface IOpenFitControl
    {
    }

    /// <summary>
    /// A clonable pair of per-ear calibrations identified by a Guid, the same kind of id that
    /// FFSpeakerSettings stores per output.
    /// </summary>
    public interface ISpeakerCalibration : ICloneable
    {
        Guid Guid { get; }
        ISpeakerCalibrationData LeftCalibration { get; set; }
        ISpeakerCalibrationData RightCalibration { get; set; }
    }

    public interface ISpeakerCalibrationData : ICloneable
    {
    }

    public interface ISpeakerCalibrationManager
    {
    }

    public interface IProbeResponseCalibration : ICloneable
    {
        /// <summary>
        /// The points are replaced as a whole array; since ProbePoint is a struct, the array holds
        /// the values themselves.
        /// </summary>
        ProbePoint[] Points { get; set; }
    }
}
