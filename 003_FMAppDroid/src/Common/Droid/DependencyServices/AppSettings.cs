/*
 * Stores string settings as one JSON object file and reads the whole file again on every get and
 * set, so no in-memory copy can go stale. Booleans are stored as their string form and parsed
 * back. One static lock orders every read and every read-modify-write cycle.
 */
using System.Collections.Generic;
using System.IO;
using Common.DependencyServices;
using Newtonsoft.Json;

namespace Common.Droid.DependencyServices
{
    /// <summary>The app's key/value settings, kept as JSON in settings.json in the app's files folder.</summary>
    public class AppSettings : IAppSettings
    {
        static readonly object gate = new object();

        static string SettingsPath => Path.Combine(Android.App.Application.Context.FilesDir, "settings.json");

        /// <summary>
        /// A missing key or text that does not parse as a boolean yields defaultValue; a stored
        /// "True" gives true.
        /// </summary>
        public bool GetBool(string key, bool defaultValue) => bool.TryParse(GetString(key, null), out var value) ? value : defaultValue;

        public void SetBool(string key, bool value) => SetString(key, value.ToString());

        public string GetString(string key, string defaultValue)
        {
            lock (gate)
                return Read().TryGetValue(key, out var value) ? value : defaultValue;
        }

        public void SetString(string key, string value)
        {
            lock (gate)
            {
                var settings = Read();
                // Setting null deletes the key, so a later get returns the caller's default.
                if (value == null)
                    settings.Remove(key);
                else
                    settings[key] = value;
                // The whole dictionary is rewritten, indented, on every set.
                File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
        }

        /// <summary>
        /// With no file, or a file whose JSON is null, the result is an empty dictionary.
        /// </summary>
        static Dictionary<string, string> Read() =>
            File.Exists(SettingsPath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(SettingsPath)) ?? new Dictionary<string, string>() : new Dictionary<string, string>();
    }
}
