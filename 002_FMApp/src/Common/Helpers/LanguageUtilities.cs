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
    /// Loads the translations of the device's language from "strings.{language}.json" in the
    /// app's data folder: one JSON object of English text to translated text, e.g.
    /// { "Log out": "Log ud" }. Without such a file the English texts are shown.
    /// </summary>
    public static class LanguageUtilities
    {
        public static void LoadLanguage()
        {
            var fileSystem = DependencyServiceFactory.FileSystem;
            var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var path = fileSystem == null ? null : Path.Combine(fileSystem.RootFolderPath, "strings." + language + ".json");
            if (path == null || !fileSystem.FileExists(path))
            {
                Language.Load(null);
                return;
            }
            var json = Encoding.UTF8.GetString(fileSystem.ReadAllBytes(path));
            Language.Load(JsonConvert.DeserializeObject<Dictionary<string, string>>(json));
        }
    }
}
