/*
 * Holds calibration levels keyed by string, each mapping integer keys to values.
 */
using System.Collections.Generic;

namespace Cores.Core.Aud
{
    internal class TransducerTechData
    {
        public IDictionary<string, IDictionary<int, double>> CalibrationLevels { get; set; }
    }
}
