/*
 * Maps gain point arrays to and from JSON objects keyed by integer frequency, and reads a double
 * either as a plain number or as the difference of an array's first two entries. Doubles are
 * written rounded to two decimals.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Common.Data.Helpers.Calc;
using Common.Interfaces.Core.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cores.Core.Rem
{
	class JsonProbeResponseCalibrationConverter : JsonConverter
    {
	    public override bool CanConvert(Type objectType)
	    {
		    return objectType == typeof(GainPoint[]) || objectType == typeof(double);
	    }

	    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
	    {
		    if (objectType == typeof(GainPoint[]))
		    {
			    var dict = (Dictionary<int, double>) serializer.Deserialize(reader, typeof(Dictionary<int, double>));
			    // Each dictionary entry becomes one point, frequency from the key and gain from
			    // the value.
			    return dict?.Select(p => new GainPoint(p.Key, p.Value)).ToArray();
		    }

		    if (objectType == typeof(double))
		    {
			    JToken token = JToken.Load(reader);
			    if (token is JArray)
			    {
				    var array = token.ToObject<double[]>();
				    if (array.Length < 2)
				    {
					    throw new Exception("Invalid probe response calibration file format.");
				    }
				    // Example: [1.5, 4.0] reads as 2.5; entries after the second are ignored.
				    return array[1] - array[0];
			    }

			    return token.ToObject<double>();
		    }

		    return null;
        }

	    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
			if (value is GainPoint[] points)
			{
				// Duplicate frequencies make ToDictionary throw.
				serializer.Serialize(writer, points?.ToDictionary(p => p.Frequency, p => p.Gain));
				return;
			}

	        if (value is double d)
	        {
		        // Midpoints round away from zero, so 0.125 is written as 0.13.
		        writer.WriteValue(Math.Round(d, 2, MidpointRounding.AwayFromZero));
	        }
        }
    }
}
