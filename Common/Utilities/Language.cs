using System.Collections.Generic;

namespace Common.Utilities
{
    /// <summary>
    /// The app's texts are English keys; a loaded language maps a key to its translation.
    /// A key without a translation shows the given default text, or else the key itself.
    /// </summary>
    public static class Language
    {
        static Dictionary<string, string> texts = new Dictionary<string, string>();

        /// <summary>Replaces the translations in use.</summary>
        public static void Load(IDictionary<string, string> translations)
        {
            texts = new Dictionary<string, string>(translations ?? new Dictionary<string, string>());
        }

        public static string Translate(string key, string defaultText = null)
        {
            if (key != null && texts.TryGetValue(key, out var text) && !string.IsNullOrEmpty(text))
                return text;
            return defaultText ?? key;
        }
    }

    /// <summary>
    /// Short form of Language.Translate: L.T("Save"), or T("Save") with using static.
    /// </summary>
    public static class L
    {
        public static string T(string key, string defaultText = null) => Language.Translate(key, defaultText);

        /// <summary>
        /// A text not yet given an English key: shown translated where a language has it, else as written.
        /// </summary>
        public static string UT(string text) => Language.Translate(text);
    }

    public static class LanguageExtensions
    {
        /// <summary>"Save".T() is L.T("Save").</summary>
        public static string T(this string key, string defaultText = null) => Language.Translate(key, defaultText);
    }
}
