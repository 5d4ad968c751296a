using System;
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

        public EqPoint(int f, double gain, double q, bool isQ) : this(FilterType.Peaking, f, gain, q, isQ)
        {
        }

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
}
