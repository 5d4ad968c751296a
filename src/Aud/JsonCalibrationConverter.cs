/*
 * Serializes calibration data to JSON and back. On write, doubles are rounded to one decimal
 * place. On read, interface-typed members become concrete classes, and integer-keyed maps of
 * doubles come back sorted by key. CanConvert limits the converter to exactly the six types that
 * ReadJson handles.
 */
using Common.Interfaces.Core.Common;
using Common.SuiteTools;
using Newtonsoft.Json;
using System;
using System.Globalization;
using Cores.Core.Common;
using System.Collections.Generic;

namespace Cores.Core.Aud
{
    class JsonCalibrationConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Only doubles are rounded: 3.14159 is written as 3.1, and every other value passes
            // through unchanged.
            if(value.GetType() == typeof(double))
                writer.WriteValue(Math.Round((double)value, 1));
            else
                writer.WriteValue(value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if(objectType == typeof(double))
                return Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
            // The serializer cannot create an interface, so each interface type is read as its
            // matching concrete class.
            if(objectType == typeof(IEnvironmentalConditions))
                return serializer.Deserialize<EnvironmentalConditions>(reader);
            if(objectType == typeof(ICalibrationNotes))
                return serializer.Deserialize<CalibrationNotes>(reader);
            if(objectType == typeof(ICalibrationEquipment))
                return serializer.Deserialize<CalibrationEquipment>(reader);
            if(objectType == typeof(ICalibrationTechnician))
                return serializer.Deserialize<CalibrationTechnician>(reader);
            // Reading into a SortedDictionary returns the keys in ascending order whatever their
            // order in the JSON.
            if(objectType == typeof(IDictionary<int, double>))
                return serializer.Deserialize<SortedDictionary<int, double>>(reader);
            return null;
        }

        public override bool CanConvert(Type type)
        {
            return type == typeof(double) || type == typeof(IEnvironmentalConditions) || type == typeof(ICalibrationNotes)
                || type == typeof(ICalibrationTechnician) || type == typeof(ICalibrationEquipment) || type == typeof(IDictionary<int, double>);
        }
    }
}
