/*
 * Maps each audiometer output to the Guid of the speaker calibration it uses, with a lookup that
 * reports an unmapped output as null.
 */
using System;
using System.Collections.Generic;
using Common.Interfaces.Enums;

namespace Common.Config.TestSettings.Rem.Common
{
    /// <summary>The free field speaker settings: which speaker calibration each output uses.</summary>
    public class FFSpeakerSettings
    {
        public Dictionary<OutputType, Guid> SpeakerCalibrationIds { get; set; } = new Dictionary<OutputType, Guid>();

        public Guid? GetSpeakerCalibrationId(OutputType output)
        {
            // An output with no entry gives null, not Guid.Empty.
            return SpeakerCalibrationIds.TryGetValue(output, out var id) ? id : (Guid?)null;
        }

        public void SetSpeakerCalibrationId(OutputType output, Guid id)
        {
            // Indexer assignment adds or overwrites, so a second call for the same output replaces
            // the id.
            SpeakerCalibrationIds[output] = id;
        }
    }
}
