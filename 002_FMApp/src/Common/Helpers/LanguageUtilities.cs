using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Common.DependencyServices;
using Common.Utilities;
using Newtonsoft.Json;

namespace FMApp.Common.Helpers
{
    /// <summary>
    /// Loads the app's texts: the English ones shipped with the app ("strings.en.json"), then those of the
    /// device's language, shipped or in the app's data folder ("strings.{language}.json"), which win. Each file
    /// is one JSON object of English key to text, e.g. { "Log out": "Log ud" }. A key without a text shows itself.
    /// </summary>
    public static class LanguageUtilities
    {
        public static void LoadLanguage()
        {
            var fileSystem = DependencyServiceFactory.FileSystem;
            var texts = new Dictionary<string, string>();
            foreach (var language in new[] { "en", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName })
            {
                var name = "strings." + language + ".json";
                var shipped = typeof(LanguageUtilities).Assembly.GetManifestResourceStream(name);
                if (shipped != null)
                    using (var reader = new StreamReader(shipped))
                        Add(texts, reader.ReadToEnd());
                var path = fileSystem == null ? null : Path.Combine(fileSystem.RootFolderPath, name);
                if (path != null && fileSystem.FileExists(path))
                    Add(texts, Encoding.UTF8.GetString(fileSystem.ReadAllBytes(path)));
            }
            Language.Load(texts);
        }

        static void Add(Dictionary<string, string> texts, string json)
        {
            foreach (var text in JsonConvert.DeserializeObject<Dictionary<string, string>>(json))
                texts[text.Key] = text.Value;
        }
    }
}
