/*
 * Suite-wide settings; the localization settings start as a fresh instance, so they are not null
 * unless a caller replaces them.
 */
namespace Common.Config.Suite
{
    public class SuiteSettings
    {
        public LocalizationSettings LocalizationSettings { get; set; } = new LocalizationSettings();
    }

    public class LocalizationSettings
    {
        /// <summary>The language folder name, e.g. "en".</summary>
        public string Language { get; set; }
    }
}
