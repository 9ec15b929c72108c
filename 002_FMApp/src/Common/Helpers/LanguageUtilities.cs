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
    /// Loads the translations of the device's language: "strings.{language}.json" shipped with the app,
    /// then the same file in the app's data folder, whose texts win. Each is one JSON object of English
    /// key to translated text, e.g. { "Log out": "Log ud" }. A key without a translation shows itself.
    /// </summary>
    public static class LanguageUtilities
    {
        public static void LoadLanguage()
        {
            var fileSystem = DependencyServiceFactory.FileSystem;
            var name = "strings." + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + ".json";
            var texts = new Dictionary<string, string>();
            var shipped = typeof(LanguageUtilities).Assembly.GetManifestResourceStream(name);
            if (shipped != null)
                using (var reader = new StreamReader(shipped))
                    Add(texts, reader.ReadToEnd());
            var path = fileSystem == null ? null : Path.Combine(fileSystem.RootFolderPath, name);
            if (path != null && fileSystem.FileExists(path))
                Add(texts, Encoding.UTF8.GetString(fileSystem.ReadAllBytes(path)));
            Language.Load(texts);
        }

        static void Add(Dictionary<string, string> texts, string json)
        {
            foreach (var text in JsonConvert.DeserializeObject<Dictionary<string, string>>(json))
                texts[text.Key] = text.Value;
        }
    }
}
