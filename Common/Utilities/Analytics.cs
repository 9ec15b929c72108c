/*
 * Holds the tracking identity in static properties and appends one tab-separated line per event to
 * a local log file. Initialize sets the identity and then records the start event. Record is
 * private and is called only from Initialize.
 */
using System;
using System.IO;
using Common.DependencyServices;

namespace Common.Utilities
{
    /// <summary>
    /// Usage statistics, recorded in analytics.log in the app's data folder (nothing is sent).
    /// </summary>
    public static class Analytics
    {
        public static string TrackingID { get; private set; }
        public static string AppID { get; private set; }
        public static string AppName { get; private set; }
        public static string AppVersion { get; private set; }
        public static string UserID { get; private set; }

        /// <summary>Starts a session: remembers who is tracked and records the start.</summary>
        public static void Initialize(string trackingID, string appID, string appName, string appVersion, string userID)
        {
            TrackingID = trackingID;
            AppID = appID;
            AppName = appName;
            AppVersion = appVersion;
            UserID = userID;
            Record("start", appName + " " + appVersion);
        }

        static void Record(string eventName, string detail)
        {
            // When the file system service or its root folder is missing, the event is silently
            // dropped.
            var folder = DependencyServiceFactory.FileSystem?.RootFolderPath;
            if (string.IsNullOrEmpty(folder))
                return;
            // Only IOException is caught. Other failures, such as UnauthorizedAccessException on a
            // denied folder, reach the caller of Initialize.
            try
            {
                Directory.CreateDirectory(folder);
                // Each line holds the UTC time in round-trip format, then the tracking ID, app ID,
                // user ID, event name and detail, separated by tabs.
                File.AppendAllText(Path.Combine(folder, "analytics.log"),
                    $"{DateTime.UtcNow:o}\t{TrackingID}\t{AppID}\t{UserID}\t{eventName}\t{detail}\n");
            }
            catch (IOException) { }
        }
    }
}
