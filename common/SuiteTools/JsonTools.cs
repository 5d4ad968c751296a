/*
 * Wraps Newtonsoft.Json to fill existing objects from UTF-8 JSON files or bytes, to write objects
 * back, and to deep-clone through JSON. Loads populate the given target rather than creating one,
 * report failure as false, and leave the cause in the static LastException. Save writes a UTF-8
 * file without a byte order mark. The flags choose indentation and whether null members are
 * written.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Common.SuiteTools
{
    /// <summary>Reads and writes objects as JSON text (UTF-8) in files and bytes.</summary>
    public static class JsonTools
    {
        [Flags]
        public enum Flags
        {
            None = 0,
            /// <summary>Indented text.</summary>
            Json = 1,
            /// <summary>Null members left out.</summary>
            Common = 2
        }

        /// <summary>Why the last load failed.</summary>
        public static Exception LastException { get; private set; }

        /// <summary>An invalid file is not logged as an error (the caller tries another format).</summary>
        public static bool AllowInvalid { get; set; }

        public static bool Load(object target, string path, params JsonConverter[] converters) => Load(target, path, Flags.None, converters);

        public static bool Load(object target, string path, bool json, params JsonConverter[] converters) => Load(target, path, json ? Flags.Json : Flags.None, converters);

        /// <summary>Populates the target from the file; false when it is missing or not valid.</summary>
        public static bool Load(object target, string path, Flags flags, params JsonConverter[] converters)
        {
            // Cleared first so that afterwards it reflects only this call; a missing file returns
            // false with it still null.
            LastException = null;
            return File.Exists(path) && Populate(target, File.ReadAllText(path, Encoding.UTF8), path, converters);
        }

        public static bool Load(object target, byte[] data, params JsonConverter[] converters) => Load(target, data, Flags.None, converters);

        public static bool Load(object target, byte[] data, Flags flags, params JsonConverter[] converters)
        {
            LastException = null;
            // Null data returns false without an exception; a parse failure is logged with data as
            // the source name.
            return data != null && Populate(target, Encoding.UTF8.GetString(data), nameof(data), converters);
        }

        private static bool Populate(object target, string text, string source, JsonConverter[] converters)
        {
            try
            {
                using (var reader = new JsonTextReader(new StringReader(text)))
                {
                    // Populate fills the existing target, so members absent from the JSON keep
                    // their current values.
                    JsonSerializer.Create(Settings(Flags.None, converters)).Populate(reader, target);
                }
                return true;
            }
            catch (Exception ex)
            {
                LastException = ex;
                // The exception is kept even when logging is suppressed, so callers that set
                // AllowInvalid can still inspect it.
                if (!AllowInvalid)
                    ErrorLogger.Log(nameof(JsonTools), source + ": " + ex.Message);
                return false;
            }
        }

        public static bool Save(object source, string path, bool json, params JsonConverter[] converters) => Save(source, path, json ? Flags.Json : Flags.None, converters);

        /// <summary>Writes the object's text to the file, creating its folder.</summary>
        public static bool Save(object source, string path, Flags flags, params JsonConverter[] converters)
        {
            // GetDirectoryName gives null or empty for a bare file name, and then no folder is
            // created and the path is taken relative to the current folder.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // UTF8Encoding(false) writes no byte order mark; write errors propagate as exceptions,
            // so a returned true means the write finished.
            File.WriteAllText(path, JsonConvert.SerializeObject(source, Settings(flags, converters)), new UTF8Encoding(false));
            return true;
        }

        /// <summary>The object's compact text as bytes.</summary>
        public static bool Save(object source, out byte[] data, params JsonConverter[] converters)
        {
            // Always compact and including nulls, since this overload takes no flags.
            data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(source, Settings(Flags.None, converters)));
            return true;
        }

        /// <summary>A deep copy through JSON with type names, so interface-typed members survive.</summary>
        public static T Clone<T>(T source)
        {
            // TypeNameHandling.Auto writes $type only where the runtime type differs from the
            // declared one, such as an interface-typed member, and reads it back as that class.
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            // Passing typeof(T) makes T the declared type of the root, so a root object of a
            // derived type also gets a $type.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source, typeof(T), settings), settings);
        }

        private static JsonSerializerSettings Settings(Flags flags, JsonConverter[] converters)
        {
            // Json adds indentation and Common leaves out null members; both can be set together,
            // as Json | Common (3).
            return new JsonSerializerSettings
            {
                Converters = converters,
                Formatting = (flags & Flags.Json) != 0 ? Formatting.Indented : Formatting.None,
                NullValueHandling = (flags & Flags.Common) != 0 ? NullValueHandling.Ignore : NullValueHandling.Include
            };
        }
    }
}
