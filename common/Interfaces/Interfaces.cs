/*
 * Declares the contracts the modules code against: configuration and settings access, hardware
 * devices that hand out interfaces by type, environmental and equalization data, and the
 * audiometer's transducers with their calibrations, storage and output mapping. Several of these
 * interfaces declare no members and serve only as types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Seldavex.MvvmTools.Collections.Interfaces;

namespace Common.Interfaces.Configuration
{
    /// <summary>The application's folders and settings; the library's caller hands it in.</summary>
    public interface IConfiguration
    {
        string DataPath { get; }
        string InstallPath { get; }
        string ProtectedDataPath { get; }
        string CompanyDataPath { get; }
        ISettingsManager SettingsManager { get; }
    }

    public interface ISettingsManager
    {
        /// <summary>
        /// The setting returned is chosen by the type argument, for example
        /// GetSetting&lt;SuiteSettings&gt;().
        /// </summary>
        T GetSetting<T>();
    }
}

namespace Common.Interfaces.Hardware
{
    public interface IHardware
    {
        string Id { get; }
        IHardwareDevice Device { get; }
    }

    public interface IHardwareDevice
    {
        /// <summary>
        /// T is restricted to reference types, so null is a possible answer for an interface the
        /// device does not offer.
        /// </summary>
        T GetInterface<T>() where T : class;
        IEnumerable<OutputType> Outputs { get; }
        bool IsPowered { get; }
        string Serial { get; }
        double LevelLatency { get; }
    }

    public interface IExternalPowerMonitor
    {
    }
}

namespace Common.Interfaces.Core.Common
{
    public interface IEnvironmentalConditions
    {
        /// <summary>
        /// These are nullable, so an unmeasured condition stays distinct from a reading of 0.
        /// </summary>
        double? Temperature { get; set; }
        double? Pressure { get; set; }
        double? Humidity { get; set; }
    }

    public interface ICalibrationNotes
    {
    }

    public interface ICalibrationEquipment
    {
    }

    public interface ICalibrationTechnician
    {
    }

    /// <summary>
    /// Holds parametric points and raw biquad coefficients side by side with the input and output
    /// gains.
    /// </summary>
    public interface IEqualization
    {
        EqPoint[] EqualizationPoints { get; }
        BiquadPoint[] BiquadPoints { get; }
        double InputGain { get; }
        double OutputGain { get; }
        CompressorData CompressorData { get; }
    }

    public interface IFeatureControl
    {
    }

    public interface INotifyHardwareChanged
    {
        /// <summary>
        /// Uses a two-argument Action rather than EventHandler, so handlers receive the sender and
        /// HardwareChangedEventArgs directly.
        /// </summary>
        event Action<object, HardwareChangedEventArgs> HardwareChanged;
        void OnHardwareChanged(object sender, HardwareChangedEventArgs args);
    }
}

namespace Common.Interfaces.Core.Aud
{
    public interface ICoupler
    {
        string Id { get; }
    }

    public interface ITransducer
    {
        string Id { get; }
        string Name { get; }
        string NoahName { get; }
        TransducerType Type { get; }
        TransducerFlags Flags { get; }
        AudStandard Standard { get; set; }
        ITransducerCalibration Calibration { get; set; }
        bool IsCalibrated { get; }
        double GetRETSPL(AudStandard standard, string couplerId, SignalType signal, int frequency, bool interpolate = true);
    }

    public interface ITransducerCalibration
    {
        string TransducerId { get; }
        string Version { get; }
        string CouplerId { get; set; }
        /// <summary>
        /// Calibration is reported per earside and signal, so a transducer can count as calibrated
        /// for one signal and not for another.
        /// </summary>
        bool IsCalibrated(Earside earside, SignalType signal);
        DateTime? GetTime();
        bool Import(string path);
        bool Export(string path);
        bool PrepareSave(IAudiometerCalibrationStorage storage);
        bool Save(IAudiometerCalibrationStorage storage);
    }

    public interface ITransducerManager
    {
        ITransducer FindTransducer(string id);
    }

    public interface ITransducerOutputMap : INotifyPropertyChanged
    {
        /// <summary>
        /// Keyed by OutputType, so each output holds at most one transducer.
        /// </summary>
        IDictionary<OutputType, ITransducer> OutputMap { get; }
        bool Import(string path);
        void Export(string path);
    }

    public interface IAudiometerCalibrationStorage
    {
        IEnumerable<ITransducerCalibration> Calibrations { get; }
        /// <summary>
        /// Settable, so the whole map can be replaced at once.
        /// </summary>
        ITransducerOutputMap OutputMap { get; set; }
        void Add(ITransducerCalibration data);
        void Remove(string transducerId);
        bool Load();
        bool Save();
    }

    public interface IAudiometer
    {
        /// <summary>Keeps the transducers the audiometer can drive; true when the list changed.</summary>
        bool NegotiateTransducers(IObservableCollection<ITransducer> transducers);
    }

    public interface ICustomSignal
    {
    }

    public interface ICustomSignalManager
    {
    }

    public interface IOutputChannel
    {
        /// <summary>
        /// Ties an earside and an output to the transducer that drives it.
        /// </summary>
        Earside Earside { get; }
        OutputType OutputType { get; }
        ITransducer Transducer { get; }
    }
}
