/*
 * Describes a custom test signal by name, tooltip, file location, calibration offset and kind, as
 * a plain property bag for JSON serialization.
 */
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Enums;
using Newtonsoft.Json;

namespace Cores.Core.Aud
{
    public class CustomSignal : ICustomSignal
    {
        public string Name { get => m_name; set => m_name = value; }

        public string ToolTip { get => m_toolTip; set => m_toolTip = value; }

        public string Path { get => m_path; set => m_path = value; }

        public double CalibrationOffset { get => m_calibrationOffset; set => m_calibrationOffset = value; }

        /// <summary>
        /// Written to JSON as the enum member name rather than its number.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public CustomSignalType SignalType { get => m_signalType; set => m_signalType = value; }

        /// <summary>
        /// Excluded from JSON, so it is not restored on load and has to be assigned in code.
        /// </summary>
        [JsonIgnore]
        public SignalType Signal { get => m_signal; set => m_signal = value; }

        public string File { get => m_file; set => m_file = value; }

        string m_name;
        string m_file;
        string m_path;
        double m_calibrationOffset;
        CustomSignalType m_signalType;
        SignalType m_signal;
        string m_toolTip;
    }
}
