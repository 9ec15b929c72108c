using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Common.Utilities
{
    /// <summary>
    /// The app's colours and sizes, error reporting, search matching and status texts.
    /// </summary>
    public static class CalbedexUtil
    {
        public static readonly Color CalbedexGreenColor = Color.FromHex("#3AAA35");
        public static readonly Color CalbedexDarkGreenColor = Color.FromHex("#1E6E2A");
        public static readonly Color CalbedexBackgroundColor = Color.FromHex("#EFEFF4");
        public static readonly Color ErrorColor = Color.FromHex("#D0021B");
        public static readonly Color InfoColor = Color.FromHex("#F5A623");
        /// <summary>InfoColor as 0xAARRGGBB.</summary>
        public static readonly uint InfoColorUint = 0xFFF5A623;
        public static readonly Color InternalColor = Color.FromHex("#FFF4D6");

        public static readonly Color CardTitleColor = Color.Black;
        public static readonly Color CardSubheaderColor = Color.FromHex("#6D6D72");
        public static readonly Color CardKeyColor = Color.FromHex("#8E8E93");
        public static readonly Color CardValueColor = Color.Black;
        public static readonly Color CardUndefinedValueColor = Color.FromHex("#C7C7CC");
        public static readonly Color CardSecondaryColor = Color.FromHex("#8E8E93");
        public const double CardTitleSize = 20;
        public const double CardSubheaderSize = 15;
        public const double CardKeySize = 13;
        public const double CardValueSize = 16;
        public const double CardSecondarySize = 13;

        /// <summary>The EXIF date format.</summary>
        public const string CalbedexDateTimeFormat = "yyyy:MM:dd HH:mm:ss";

        /// <summary>Counts launches, crashes and use, and decides when to ask for a rating.</summary>
        public static AppRater AppRater { get; set; }

        /// <summary>Sends an error report; set by the app at start.</summary>
        public static Action<string> ReportErrorFunction { get; set; }

        public static void ReportError(string error)
        {
            Debug.WriteLine(error);
            ReportErrorFunction?.Invoke(error);
        }

        public static void ReportError(Exception e)
        {
            if (e != null)
                ReportError(e.ToString());
        }

        /// <summary>For Task.ContinueWith(ReportError, OnlyOnFaulted).</summary>
        public static void ReportError(Task task)
        {
            ReportError(task.Exception?.Flatten().InnerException ?? task.Exception);
        }

        /// <summary>
        /// True when every word of the search text occurs (ignoring case) in one of the texts;
        /// an empty search matches everything.
        /// </summary>
        public static bool ContainsWords(this string search, params string[] texts)
        {
            if (string.IsNullOrWhiteSpace(search))
                return true;
            var words = search.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return words.All(w => texts.Any(t => t != null && t.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>The parts that are not empty, joined by the separator.</summary>
        public static string Join(string separator, params string[] parts)
        {
            return string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>"Updating..." while updating, else when the data was last fetched.</summary>
        public static string GetUpdatedText(bool updating, DateTime? lastUpdated)
        {
            if (updating)
                return L.T("Updating") + "...";
            if (lastUpdated == null || lastUpdated.Value == DateTime.MinValue)
                return L.T("Not updated");
            var time = lastUpdated.Value.ToLocalTime();
            var when = time.Date == DateTime.Today ? time.ToString("HH:mm") : time.ToString("g");
            return L.T("Updated") + " " + when;
        }

        /// <summary>The text shown instead of data that could not be fetched, with the error's message if any.</summary>
        public static string GetErrorText(this string message)
        {
            return string.IsNullOrWhiteSpace(message) ? L.T("An error occurred") : L.T("An error occurred") + ": " + message;
        }

        /// <summary>An icon from the app's files, or from this library's embedded resources.</summary>
        public static ImageSource GetIcon(string name, bool embedded)
        {
            return embedded ? ImageSource.FromResource(name, typeof(CalbedexUtil).Assembly) : ImageSource.FromFile(name);
        }
    }
}
