/*
 * Serializes a transducer reference as its Id string and turns the Id back into the transducer
 * known to the resolved transducer manager, so the JSON keeps only the key and not the
 * transducer's data.
 */
using System;
using Common.Interfaces.Core.Aud;
using Common.SuiteTools;
using Newtonsoft.Json;

namespace Common.Interfaces.JsonConverters
{
    /// <summary>Writes a transducer as its Id and reads it back through the registered transducer manager.</summary>
    public class TransducerIdConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(ITransducer).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((ITransducer)value).Id);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A non-string token or a manager that cannot be resolved gives null.
            return reader.Value is string id ? SuiteProps.Resolve<ITransducerManager>()?.FindTransducer(id) : null;
        }
    }
}
