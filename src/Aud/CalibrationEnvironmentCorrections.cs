/*
 * Corrects a calibration level for room conditions. For temperature, pressure and humidity, it
 * multiplies the coefficient for the frequency by the condition's distance from its normal value,
 * then sums the three terms. The coefficients come from a JSON file through Load.
 */
using System.Collections.Generic;
using Common.Interfaces.Core.Common;
using Common.SuiteTools;
using Cores.Core.Common;
using Newtonsoft.Json;

namespace Cores.Core.Aud
{
    /// <summary>Corrections of a calibration for the environment: dB per unit away from the normal conditions, by frequency.</summary>
    internal class CalibrationEnvironmentCorrections
    {
        /// <summary>dB per °C.</summary>
        [JsonProperty]
        public IDictionary<int, double> Temperature { get; private set; }

        /// <summary>dB per hPa.</summary>
        [JsonProperty]
        public IDictionary<int, double> Pressure { get; private set; }

        /// <summary>dB per % relative humidity.</summary>
        [JsonProperty]
        public IDictionary<int, double> Humidity { get; private set; }

        public bool Load(string path)
        {
            return JsonTools.Load(this, path);
        }

        public double GetCorrection(int frequency, IEnvironmentalConditions environment)
        {
            if (environment == null)
            {
                // No conditions means no correction; a single null condition likewise adds 0 in
                // Correction.
                return 0;
            }

            return Correction(frequency, Temperature, environment.Temperature, EnvironmentalConditions.NormalTemperature)
                + Correction(frequency, Pressure, environment.Pressure, EnvironmentalConditions.NormalPressure)
                + Correction(frequency, Humidity, environment.Humidity, EnvironmentalConditions.NormalHumidity);
        }

        private static double Correction(int frequency, IDictionary<int, double> coefficients, double? value, double normal)
        {
            // For example, 0.02 dB per °C at a reading 3 °C above normal gives 0.06 dB. When
            // FindLevel yields no value, GetValueOrDefault makes the term 0.
            return value.HasValue ? Transducer.FindLevel(frequency, coefficients).GetValueOrDefault() * (value.Value - normal) : 0;
        }
    }
}
