/*
 * Provides two one-way Newtonsoft converters: one reads a member declared as an interface by
 * deserializing the given class, and the other writes doubles rounded to a fixed number of digits.
 * Each turns off the direction it does not support, so the serializer does not call the method
 * that throws.
 */
using System;
using Newtonsoft.Json;

namespace Common.SuiteTools
{
    /// <summary>Reads an interface-typed member as the given class.</summary>
    public class JsonGenericTypeConverter<TInterface, TClass> : JsonConverter where TClass : TInterface
    {
        /// <summary>
        /// Matches only the exact interface type, not the classes that implement it, so members of
        /// a concrete type are read normally.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(TInterface);

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return serializer.Deserialize<TClass>(reader);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>Writes numbers rounded to the given digits.</summary>
    public class JsonNumberPrecisionConverter : JsonConverter
    {
        private readonly int m_digits;

        public JsonNumberPrecisionConverter(int digits)
        {
            m_digits = digits;
        }

        public override bool CanConvert(Type objectType) => objectType == typeof(double) || objectType == typeof(double?);

        public override bool CanRead => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Math.Round rounds midpoints to even by default, so 2.125 at 2 digits is written as
            // 2.12.
            writer.WriteValue(Math.Round((double)value, m_digits));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
