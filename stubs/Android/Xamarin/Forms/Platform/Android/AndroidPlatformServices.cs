// Stand-in for Xamarin.Forms.Platform.Android's platform services: the main thread is Android.OS.Looper.MainLooper.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    sealed class AndroidPlatformServices : IPlatformServices
    {
        internal static readonly List<Uri> OpenedUris = new List<Uri>();
        static readonly HttpClient http = new HttpClient();

        /// <summary>Set when the app asked to quit; the text screen then closes.</summary>
        internal static bool QuitRequested { get; set; }

        public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

        /// <summary>
        /// This stub always answers Light, unlike Xamarin.Forms, which reads the device's
        /// night-mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);

        public Ticker CreateTicker() => new LooperTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                var text = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    text.Append(b.ToString("x2"));
                return text.ToString();
            }
        }

        // Android's scaled sizes, in device-independent units.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return useOldSizes ? 9 : 10;
                case NamedSize.Small: return useOldSizes ? 12 : 14;
                case NamedSize.Medium: return useOldSizes ? 16 : 17;
                case NamedSize.Large: return useOldSizes ? 20 : 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return typeof(Button).IsAssignableFrom(targetElementType) ? 14 : 15;
            }
        }

        // This host has no colour resources, so no name resolves.
        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// The stub estimates the size from the Text property's length, unlike Xamarin.Forms, which
        /// measures the view's native Android renderer.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // A text view measures its text: about half an em a character, one line per wrap.
            var text = view.GetType().GetProperty("Text")?.GetValue(view) as string ?? "";
            var fontSize = (view as IFontElement)?.FontSize ?? 14;
            var width = Math.Min(widthConstraint, text.Length * fontSize * 0.55);
            var lines = width > 0 ? Math.Max(1, Math.Ceiling(text.Length * fontSize * 0.55 / width)) : 1;
            var size = new Size(width, Math.Min(heightConstraint, lines * fontSize * 1.4));
            return new SizeRequest(size);
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorage();

        /// <summary>
        /// The stub only records the URI, unlike Xamarin.Forms, which starts an Android view intent
        /// to open it.
        /// </summary>
        public void OpenUriAction(Uri uri)
        {
            lock (OpenedUris)
                OpenedUris.Add(uri);
        }

        public void QuitApplication() => QuitRequested = true;

        // Running timers are held here so they are not collected.
        static readonly HashSet<Timer> timers = new HashSet<Timer>();

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Looper.MainLooper.Post(() =>
            {
                if (callback())
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                    return;
                }
                lock (timers)
                    timers.Remove(timer);
                timer.Dispose();
            }));
            lock (timers)
                timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }
    }
}
