using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;

namespace Common.Utilities
{
    /// <summary>
    /// While started, reads the version file at VersionURL now and every CheckInterval. The file
    /// names the lowest version each platform may run, e.g.
    /// &lt;versions&gt;&lt;android&gt;2.1.0&lt;/android&gt;&lt;ios&gt;2.0.0&lt;/ios&gt;&lt;/versions&gt;.
    /// A running version below it is told to the user, who is offered the store page or to log out.
    /// A file that cannot be read or names no version for this platform changes nothing.
    /// </summary>
    public class VersionCheck
    {
        public static VersionCheck Instance { get; } = new VersionCheck();

        public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

        public string VersionURL { get; set; }
        public string AppStoreURL { get; set; }
        /// <summary>Logs the user out; set by the app.</summary>
        public Action LogOut { get; set; }

        static Version RunningVersion => (Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly() ?? typeof(VersionCheck).Assembly).GetName().Version;

        /// <summary>The running version, major.minor.build.</summary>
        public static string VersionNumber => RunningVersion.ToString(3);

        /// <summary>The running version with its revision.</summary>
        public static string AppVersion => RunningVersion.ToString();

        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        CancellationTokenSource running;
        bool asking;

        public void Start()
        {
            Stop();
            var cts = running = new CancellationTokenSource();
            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    await CheckAsync();
                    try { await Task.Delay(CheckInterval, cts.Token); }
                    catch (TaskCanceledException) { }
                }
            });
        }

        public void Stop()
        {
            running?.Cancel();
            running = null;
        }

        /// <summary>
        /// One check: true when the version file requires a newer version than the running one
        /// (the user is then asked what to do).
        /// </summary>
        async Task<bool> CheckAsync()
        {
            string file;
            try
            {
                file = await client.GetStringAsync(VersionURL);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is ArgumentException || e is InvalidOperationException)
            {
                return false;
            }
            if (!IsUpdateRequired(file, Device.RuntimePlatform, RunningVersion))
                return false;
            AskToUpdate();
            return true;
        }

        /// <summary>
        /// True when the version file names a version for the platform above the running one;
        /// a file that is not XML or names no valid version for it requires nothing.
        /// </summary>
        internal static bool IsUpdateRequired(string file, string platform, Version running)
        {
            string text;
            try
            {
                text = XElement.Parse(file).Elements()
                    .FirstOrDefault(e => string.Equals(e.Name.LocalName, platform, StringComparison.OrdinalIgnoreCase))?.Value.Trim();
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
            return Version.TryParse(text, out var required) && running < required;
        }

        void AskToUpdate()
        {
            var page = Application.Current?.MainPage;
            if (page == null || asking)
                return;
            asking = true;
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    var toStore = await page.DisplayAlert(L.T("New version"),
                        L.T("This version of the app is no longer supported. Please update the app."),
                        L.T("Update"), L.T("Log out"));
                    if (toStore && !string.IsNullOrEmpty(AppStoreURL))
                        Device.OpenUri(new Uri(AppStoreURL));
                    else if (!toStore)
                    {
                        Stop();
                        LogOut?.Invoke();
                    }
                }
                finally
                {
                    asking = false;
                }
            });
        }
    }
}
