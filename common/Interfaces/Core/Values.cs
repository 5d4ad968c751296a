/*
 * Defines the value types shared across modules: equalizer points and biquad coefficients that can
 * be cloned, hardware change event data, the probe spectrum point and the gain point derived from
 * it, and the microphone calibration records. ProbePoint carries reference and probe levels in dB
 * per frequency, and GainPoint turns one into the probe-minus-reference gain. Calibration data is
 * keyed by microphone type and holds a reference curve of gain points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Newtonsoft.Json;

namespace Common.Interfaces.Core.Common
{
    /// <summary>A point of a parametric equalizer.</summary>
    public class EqPoint : ICloneable
    {
        public enum FilterType
        {
            Peaking,
            LowShelf,
            HighShelf
        }

        /// <summary>
        /// Shortcut for a peaking filter; the shelf types need the full constructor.
        /// </summary>
        public EqPoint(int f, double gain, double q, bool isQ) : this(FilterType.Peaking, f, gain, q, isQ)
        {
        }

        /// <summary>
        /// Newtonsoft calls this constructor when reading JSON, matching parameters to properties
        /// by name, so Type is read back rather than defaulting to Peaking.
        /// </summary>
        [JsonConstructor]
        public EqPoint(FilterType type, int frequency, double gain, double q, bool isQ)
        {
            Type = type;
            Frequency = frequency;
            Gain = gain;
            Q = q;
            IsQ = isQ;
        }

        public FilterType Type { get; set; }
        public int Frequency { get; set; }
        public double Gain { get; set; }
        /// <summary>Quality factor, or the bandwidth in octaves when IsQ is false.</summary>
        public double Q { get; set; }
        public bool IsQ { get; set; }

        /// <summary>
        /// A shallow copy is enough here because every member is a value type or an enum.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }

    /// <summary>The coefficients of one biquad filter.</summary>
    public class BiquadPoint : ICloneable
    {
        public BiquadPoint(double[] coefficients)
        {
            Coefficients = coefficients;
        }

        public double[] Coefficients { get; set; }

        /// <summary>
        /// Copies the coefficient array, so editing the clone leaves the original untouched; a null
        /// array stays null.
        /// </summary>
        public object Clone() => new BiquadPoint(Coefficients?.ToArray());
    }

    public class CompressorData
    {
    }

    public class HardwareChangedEventArgs : EventArgs
    {
        public HardwareChangedEventArgs(ModuleId moduleId, IHardware hardware, object data)
        {
            ModuleId = moduleId;
            Hardware = hardware;
            Data = data;
        }

        public ModuleId ModuleId { get; }
        public IHardware Hardware { get; }
        public object Data { get; }
    }

    /// <summary>A spectrum point of the reference (input) and probe (output) microphones in dB.</summary>
    public struct ProbePoint
    {
        /// <summary>
        /// ProbePoint is a struct, so DBWeighting.Process can change array elements in place,
        /// because indexing an array yields the element itself, not a copy.
        /// </summary>
        public ProbePoint(int frequency, double input, double output)
        {
            Frequency = frequency;
            Input = input;
            Output = output;
        }

        public ProbePoint(ProbePoint point) : this(point.Frequency, point.Input, point.Output)
        {
        }

        /// <summary>
        /// A copy held in a local variable changes only that copy when its setters are used.
        /// </summary>
        public int Frequency { get; set; }
        public double Input { get; set; }
        public double Output { get; set; }

        /// <summary>
        /// Reference and Probe are aliases of Input and Output; they are ignored in JSON so each
        /// level is written once.
        /// </summary>
        [JsonIgnore]
        public double Reference => Input;

        [JsonIgnore]
        public double Probe => Output;
    }

    /// <summary>A gain (or level) in dB at a frequency.</summary>
    public class GainPoint
    {
        /// <summary>
        /// Leaves Frequency and Gain at 0 until they are set.
        /// </summary>
        public GainPoint()
        {
        }

        public GainPoint(int frequency, double gain)
        {
            Frequency = frequency;
            Gain = gain;
        }

        /// <summary>The gain from the reference to the probe microphone.</summary>
        public GainPoint(ProbePoint point) : this(point.Frequency, point.Output - point.Input)
        {
        }

        /// <summary>
        /// The ProbePoint constructor takes Output minus Input: an output of 70 dB over an input of
        /// 65 dB gives a gain of 5 dB.
        /// </summary>
        public int Frequency { get; set; }
        public double Gain { get; set; }

        /// <summary>
        /// Level is another name for Gain, for curves that hold absolute levels; it is ignored in
        /// JSON so the value is stored once.
        /// </summary>
        [JsonIgnore]
        public double Level
        {
            get => Gain;
            set => Gain = value;
        }

        /// <summary>
        /// Copies into an existing instance, so callers can update a point without replacing their
        /// reference to it.
        /// </summary>
        public void CopyTo(GainPoint target)
        {
            target.Frequency = Frequency;
            target.Gain = Gain;
        }
    }

    public class RemHitMicrophoneData
    {
        public string Serial { get; set; }
        public double Value { get; set; }
        public DateTime? CalibrationTime { get; set; }
    }

    public class RemHitCalibrationData
    {
        /// <summary>
        /// Starts as an empty dictionary, so entries can be added at once; being keyed by type, it
        /// holds at most one entry per microphone type.
        /// </summary>
        public IDictionary<RemHitCalibrationType, RemHitMicrophoneData> Data { get; set; }
            = new Dictionary<RemHitCalibrationType, RemHitMicrophoneData>();
        public string DeviceSerial { get; set; }
        /// <summary>
        /// Null until a curve is assigned.
        /// </summary>
        public GainPoint[] ReferenceCurve { get; set; }
    }
}
