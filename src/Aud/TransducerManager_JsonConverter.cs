/*
 * Reads transducer and coupler configuration JSON with Newtonsoft.Json, turning interface-typed
 * members into concrete types and accepting several JSON shapes for the same member. ReadJson
 * picks a helper from the requested type, and for some dictionary types also from the property
 * path. Most helpers load a JToken and inspect its shape before converting it. Coupler references
 * and RETSPL model keys are matched case-insensitively against the TransducerManager's Couplers
 * collection, so that collection must be populated before those members are read. Calibration
 * levels given as a string fall back to the optional TransducerTechData. The converter is
 * read-only.
 */
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Core.Common;
using Common.SuiteTools;
using Common.SuiteTools.Extensions;
using Seldavex.MvvmTools.Collections;
using Seldavex.MvvmTools.Collections.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cores.Core.Aud
{
    /// <summary>
    /// Reference levels for one standard, with correction tables keyed by coupler id, or by the
    /// empty string when one table applies to the whole standard.
    /// </summary>
    public class RETSPL
    {
        public AudStandard Standard;
        /// <summary>
        /// Set from the bracketed part of a standard key such as "IEC[ANSI]"; null when the key has
        /// no brackets.
        /// </summary>
        public AudStandard? BaseStandard;
        // [ModelNumber] = { [Frequency] = Correction }
        public IDictionary<string, IDictionary<int, double>> Offsets;
    }

    internal class JsonTransducerConverter : JsonConverter
    {
        /// <summary>
        /// Supplies the Couplers list that coupler ids are resolved against.
        /// </summary>
        private readonly TransducerManager m_manager;
        /// <summary>
        /// Optional; only read when calibration levels are given as a string.
        /// </summary>
        private readonly TransducerTechData m_techData;

        internal JsonTransducerConverter(TransducerManager manager, TransducerTechData techData = null)
        {
            m_manager = manager;
            m_techData = techData;
        }

        /// <summary>
        /// Each branch returns a concrete instance for the interface type asked for, and any type
        /// with no matching branch yields null.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (objectType == typeof(ITransducer))
                return serializer.Deserialize<Transducer>(reader);

            if (objectType == typeof(ICoupler))
                return ParseCoupler(reader, serializer);

            if (objectType == typeof(IDictionary<int, double>))
                return serializer.Deserialize<SortedList<int, double>>(reader);

            if (objectType == typeof(IDictionary<AudStandard, RETSPL>))
                return ParseRetspl(reader);

            // The same dictionary type can occur under other properties, so the reader's path
            // decides whether the calibration-level rules apply.
            if (objectType == typeof(IDictionary<string, IDictionary<int, double>>) && reader.Path.Contains("CalibrationLevels"))
                return ParseCalibrationLevels(reader);

            if (objectType == typeof(IDictionary<AudStandard, IDictionary<int, double>>) && reader.Path.Contains("MaxLevels"))
                return ParseMaxLevels(reader);

            if (objectType == typeof(IDictionary<string, IList<string>>))
            {
                // Only correction-file lists get the shape detection; other string-list
                // dictionaries deserialize as they are.
                if (reader.Path.Contains("CalibrationCorrectionFiles"))
                    return ParseCalCorrFiles(reader);
                return serializer.Deserialize<Dictionary<string, IList<string>>>(reader);
            }

            if (objectType == typeof(int[]))
                return ParseArray<int>(reader);

            if (objectType == typeof(EqPoint))
                return ParseEqPoint(reader);

            if (objectType == typeof(BiquadPoint))
                return ParseBiquadPoint(reader);

            if (objectType == typeof(IEqualization))
                return serializer.Deserialize<Cores.Core.Common.Equalization>(reader);

            if (objectType == typeof(IEnvironmentalConditions))
                return serializer.Deserialize<Cores.Core.Common.EnvironmentalConditions>(reader);
            
            if (objectType == typeof(AudStandard))
            {
                // A missing or unparseable value falls back to the culture's default standard.
                return AudStandard.TryParse(serializer.Deserialize<String>(reader)) ?? CultureProps.AudStandard;
            }

            return null;
        }

        private object ParseCoupler(JsonReader reader, JsonSerializer serializer)
        {
            // A bare string is an id reference to an existing coupler. First throws if no coupler
            // matches. An object is deserialized as a full Coupler.
            if (reader.ValueType == typeof(String))
            {
                var id = reader.Value as string;
                return m_manager.Couplers.First(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            }
            return serializer.Deserialize<Coupler>(reader);
        }

        /// <summary>
        /// Substrings that mark a key as a standard name rather than a frequency or model key.
        /// </summary>
        private static readonly string[] Standards = new string[] { "ANSI", "IEC", "Standard" };

        /// <summary>
        /// Gives the bare property name for a JProperty, so keys can be compared with coupler ids.
        /// Other tokens give their full path.
        /// </summary>
        internal static string PathKey(JToken jt)
        {
            return jt is JProperty property ? property.Name : jt.Path;
        }

        /// <summary>
        /// A key counts as a model when it equals some coupler id, ignoring case. The tuple
        /// parameter is not read.
        /// </summary>
        private bool IsModel(JToken jToken, ref (JsonTransducerConverter jx, Dictionary<AudStandard, RETSPL> retspls) a)
        {
            return m_manager.Couplers.Any(c => c.Id.Equals(PathKey(jToken), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A SortedList keeps the frequencies in ascending order.
        /// </summary>
        internal static IDictionary<int, double> ParseCorrection(JToken jToken)
        {
            return jToken.ToObject<SortedList<int, double>>();
        }

        /// <summary>
        /// Splitting "IEC[ANSI]" on the brackets gives ["IEC", "ANSI", ""], so "IEC" is returned
        /// and the base is parsed from "ANSI". Text with no brackets is returned unchanged with a
        /// null base.
        /// </summary>
        internal static string ParseBasedOn(string s, out AudStandard? baseStandard)
        {
            var split = s.Split(new char[] { '[', ']' });
            if (split.Length > 1)
            {
                baseStandard = AudStandard.TryParse(split[1].Trim());
                return split[0];
            }
            baseStandard = null;
            return s;
        }

        /// <summary>
        /// Walks the token recursively. A coupler-id key adds that model's table, and a key
        /// containing a standard name recurses with that standard. Any other key means the whole
        /// token is one frequency table for the current standard. For {"250": 10, "500": 8}, every
        /// child reaches the last branch, so the same empty-key entry is rebuilt once per child.
        /// </summary>
        private void ParseRETSPL(AudStandard standard, JToken jToken, AudStandard? baseStandard, ref (JsonTransducerConverter jx, Dictionary<AudStandard, RETSPL> retspls) a)
        {
            if (jToken == null)
                return;

            // Check for model numbers
            foreach (var model in jToken.Children())
            {
                if (IsModel(model, ref a))
                {
                    var c = ParseCorrection(model.First);
                    if (c != null)
                    {
                        // The entry is created lazily, and the base standard given at creation is
                        // kept.
                        if (!a.retspls.ContainsKey(standard))
                            a.retspls[standard] = new RETSPL { Standard = standard, BaseStandard = baseStandard };

                        var retspl = a.retspls[standard];
                        // Entries created just above have no Offsets yet.
                        if (retspl.Offsets == null)
                            retspl.Offsets = new Dictionary<string, IDictionary<int, double>>();

                        // The key is the coupler id as written in the JSON.
                        a.retspls[standard].Offsets[PathKey(model)] = ParseCorrection(model.First);
                    }
                }

                else
                {
                    if (Array.FindIndex(Standards, s => PathKey(model).IndexOf(s, StringComparison.OrdinalIgnoreCase) != -1) != -1)
                    {
                        var subStandard = AudStandard.Parse(ParseBasedOn(PathKey(model), out var newBaseStandard));
                        ParseRETSPL(subStandard, model.First, newBaseStandard, ref a);
                    }

                    else
                    {
                        a.retspls[standard] = new RETSPL
                        {
                            Standard = standard,
                            BaseStandard = baseStandard,
                            Offsets = new Dictionary<string, IDictionary<int, double>>(StringComparer.InvariantCultureIgnoreCase)
                            {
                                {string.Empty, ParseCorrection(jToken)}
                            }
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Parsing starts at EmptyStandard, so a top-level flat table ends up under that key.
        /// </summary>
        private object ParseRetspl(JsonReader reader)
        {
            // The tuple is passed by ref, so every recursion level adds to this one dictionary.
            var x = (jx: this, retspls: new Dictionary<AudStandard, RETSPL>());
            var jToken = JToken.Load(reader);
            ParseRETSPL(AudStandard.EmptyStandard, jToken, null, ref x);
            return x.retspls;
        }

        /// <summary>
        /// Accepts either an object mapping coupler ids to file lists or a bare list. The first
        /// child's key decides which shape is assumed.
        /// </summary>
        private object ParseCalCorrFiles(JsonReader reader)
        {
            var jToken = JToken.Load(reader);

            if (string.IsNullOrEmpty(jToken.First.Path) || m_manager.Couplers.Any(c => c.Id.Equals(jToken.First.Path, StringComparison.OrdinalIgnoreCase)))
            {
                var x = new Dictionary<string, IList<string>>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var child in jToken.Children())
                    x[child.Path] = child.First.ToObject<List<string>>();

                return x;
            }

            // Old
            return new Dictionary<string, IList<string>>(StringComparer.InvariantCultureIgnoreCase)
            {
                {"", jToken.ToObject<List<string>>()}
            };
        }

        /// <summary>
        /// A string value means the tech data's levels, or null without tech data. For {"1000":
        /// 70}, a.First.First is the Integer 70, so the result is {"": {1000: 70}}. For {"X":
        /// {"1000": 70}}, the nested object goes through the final ToObject.
        /// </summary>
        private object ParseCalibrationLevels(JsonReader reader)
        {
            var a = JToken.Load(reader);

            if (a.Type == JTokenType.String)
                return m_techData?.CalibrationLevels;

            // A string as the first nested value is not a level table and yields null.
            if (a.First.First.Type == JTokenType.String)
                return null;

            switch (a.First.First.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    //Single calibration level as a dictionary of frequencies
                    return new Dictionary<string, IDictionary<int, double>>(StringComparer.InvariantCultureIgnoreCase)
                                        {
                                            { string.Empty, a.ToObject<SortedList<int, double>>()}
                                        };
            }
            return a.ToObject<IDictionary<string, IDictionary<int, double>>>();
        }
        /// <summary>
        /// Same flat-table detection as calibration levels, keyed by EmptyStandard. Otherwise it
        /// only accepts an object whose first key parses as a standard, and returns null for any
        /// other shape.
        /// </summary>
        private object ParseMaxLevels(JsonReader reader)
        {
            var a = JToken.Load(reader);

            switch (a.First.First.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    //Single calibration level as a dictionary of frequencies
                    return new Dictionary<AudStandard, IDictionary<int, double>>()
                                        {
                                            { AudStandard.EmptyStandard, a.ToObject<SortedList<int, double>>()}
                                        };
            }
            if (AudStandard.TryParse(a.First.Path) != null)
            {
                var x = new Dictionary<AudStandard, IDictionary<int, double>>();
                foreach (var child in a.Children())
                {
                    // Later keys that don't parse fall into EmptyStandard. When keys collide, the
                    // first table wins.
                    var std = AudStandard.TryParse(child.Path) ?? AudStandard.EmptyStandard;
                    if (!x.ContainsKey(std))
                    {
                        x[std] = child.First.ToObject<SortedList<int, double>>();
                    }
                }
                return x;
            }
            return null;
        }

        /// <summary>
        /// A lone value is wrapped, so 5 reads as [5].
        /// </summary>
        private object ParseArray<T>(JsonReader reader)
        {
            var jToken = JToken.Load(reader);

            var output = jToken is JArray ? jToken.ToObject<T[]>() : new T[] { jToken.ToObject<T>() };
            return output;
        }

        /// <summary>
        /// Expects [type?, frequency, gain, q?, "bw"?]. Without a type string the filter is
        /// HighPass, and without q it is 0.5. For [1000, -3, 2, "bw"] the result is HighPass, 1000,
        /// -3, 2, with isQ false.
        /// </summary>
        private object ParseEqPoint(JsonReader reader)
        {
            var jToken = JToken.Load(reader);

            if (jToken.Type != JTokenType.Array)
                throw new JsonSerializationException($"Parsing exception, token: {jToken}");

            var jArray = jToken as JArray;
            // At least frequency and gain are required, plus one more slot when a leading type
            // string is present.
            if (jArray.Count < (jArray.First?.Type == JTokenType.String ? 3 : 2))
                throw new JsonSerializationException($"Parsing exception, token: {jToken}");

            var filterType = EqPoint.FilterType.HighPass;
            var i = 0;
            if (jArray[i].Type == JTokenType.String)
            {
                filterType = jArray[i].ToObject<EqPoint.FilterType>();
                i++;
            }

            var f = (int)jArray[i++];
            var g = (double)jArray[i++];
            var q = jArray.Count > i ? (double)jArray[i++] : 0.5;

            var isQ = true;

            // A trailing "bw", in any case, marks q as a bandwidth rather than a Q value.
            if (jArray.Count > i && jArray[i].Type == JTokenType.String && jArray[i].ToString().Equals("bw", StringComparison.OrdinalIgnoreCase))
                isQ = false;

            return new EqPoint(filterType, f, g, q, isQ);
        }

        private object ParseBiquadPoint(JsonReader reader)
        {
            // JArray.Load throws when the token is not an array, and an empty array is rejected.
            // Every element is cast to double.
            var jToken = JArray.Load(reader);
            if (jToken.Count == 0)
                throw new JsonSerializationException();

            return new BiquadPoint(jToken.Select(x => (double)x).ToArray());
        }

        /// <summary>
        /// The serializer sends only these declared types to ReadJson.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(IObservableCollection<ITransducer>) == objectType ||
                    typeof(ITransducer) == objectType ||
                    typeof(ICoupler) == objectType ||
                    typeof(IEnvironmentalConditions) == objectType ||
                    typeof(int[]) == objectType ||
                    typeof(IEqualization) == objectType ||
                    typeof(EqPoint) == objectType ||
                    typeof(BiquadPoint) == objectType ||
                    typeof(IDictionary<int, double>) == objectType ||
                    typeof(IDictionary<AudStandard, RETSPL>) == objectType ||
                    typeof(IDictionary<AudStandard, IDictionary<int, double>>) == objectType ||
                    typeof(IDictionary<string, IDictionary<int, double>>) == objectType ||
                    typeof(IDictionary<string, IList<string>>) == objectType;
        }

        /// <summary>
        /// False makes the serializer use its default writing, so WriteJson is not called by it.
        /// </summary>
        public override bool CanWrite { get { return false; } }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

    }
}
