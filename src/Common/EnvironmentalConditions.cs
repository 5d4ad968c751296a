/*
 * Holds room temperature, barometric pressure and relative humidity as nullable values with change
 * notification, where null means unset. Parse fills them from comma-separated text with unit
 * suffixes, and ToString writes them back in that form, substituting the normal constants for
 * missing values.
 */
using System.Globalization;
using Seldavex.MvvmTools.Helpers.Implementations;
using Common.Interfaces.Core.Common;
using Newtonsoft.Json;

namespace Cores.Core.Common
{
    public class EnvironmentalConditions : PropertyChangeHelper, IEnvironmentalConditions
    {
        public EnvironmentalConditions()
        {
        }

        public EnvironmentalConditions(string s) { Parse(s); }

        /// <summary>
        /// Get/Set temperature degrees C
        /// </summary>
        public double? Temperature
        {
            get{return m_temperature;}
            set
            {
                if (value == m_temperature) return;
                m_temperature = value;
                OnPropertyChanged(nameof(Temperature));
                // TemperatureF is derived from the stored Celsius value, so bound clients are told
                // it changed too.
                OnPropertyChanged(nameof(TemperatureF));
            }
        }

        /// <summary>
        /// Get/Set temperature degrees F
        /// </summary>
        [JsonIgnore]
        public double? TemperatureF
        {
            // Example: 20 °C gives 20 * 9 / 5 + 32 = 68; a null temperature gives null.
            get { return m_temperature * 9 / 5 + 32; }
            set
            {
                // Example: 212 °F stores (212 - 32) * 5 / 9 = 100 °C.
                Temperature = (value - 32) * 5 / 9;
                OnPropertyChanged(nameof(TemperatureF));
            }
        }


        /// <summary>
        /// Get/Set barometric pressure mbar
        /// </summary>
        public double? Pressure
        {
            get {return m_pressure;}
            set => SetProperty(value, ref m_pressure);
        }

        /// <summary>
        /// Get/Set relative humidity
        /// </summary>
        public double? Humidity
        {
            get => m_humidity;
            set => SetProperty(value, ref m_humidity);
        }

        public const double NormalTemperature = 23;
        public const double NormalHumidity = 50;
        public const double NormalPressure = 1013;

        /// <summary>
        /// Parse a string for temperature, humidity, or pressure data
        /// </summary>
        public void Parse(string str)
        {
            // Each item is a number followed by its unit, for example "21.5°C, 45%, 1013 hPa";
            // items without a known unit are ignored.
            string[] items = str.Split(',');
            foreach(string item in items)
            {
                double? value;
                bool find(string subs)
                {
                    var ndx = item.IndexOf(subs, System.StringComparison.InvariantCultureIgnoreCase);
                    if (ndx >= 0)
                    {
                        var valStr = item.Substring(0, ndx);
                        // Takes everything before the unit; invariant parsing accepts surrounding
                        // spaces and a dot decimal, and throws FormatException on non-numeric
                        // text.
                        value = double.Parse(valStr, CultureInfo.InvariantCulture);
                        return true;
                    }
                    return false;
                }

                value = null;
                // °C is tried before °F, the deg forms and %, so the first unit found in an item
                // decides; mbar and hPa are treated as the same unit.
                if (find("°C"))
                    Temperature = value;
                else if (find("°F"))
                    TemperatureF = value;
                else if (find("degC"))
                    Temperature = value;
                else if((find("degF")))
                    TemperatureF = value;
                else if (find("%"))
                    Humidity = value;
                else if (find("mbar"))
                    Pressure = value;
                else if(find("hPa"))
                    Pressure = value;
            }
        }

        public override string ToString()
        {
            // Rounds to whole numbers and fills gaps with the normal values, for example a null
            // humidity prints as 50%.
            return $"{Temperature ?? NormalTemperature:F0} °C, " +
                   $"{Humidity ?? NormalHumidity:F0}%, " +
                   $"{(Pressure ?? NormalPressure):F0} hPa";
        }

        private double? m_temperature;
        private double? m_pressure;
        private double? m_humidity;
    }
}
