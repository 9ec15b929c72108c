// Stand-in for the HockeyApp.Android crash reporter: an exception that stops the app is written as a crash
// report (with the listener's user id, contact and description) to the folder "crashes" in the app's data
// folder. Nothing is uploaded.
using System;
using System.IO;
using System.Text;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace HockeyApp.Android
{
    public abstract class CrashManagerListener
    {
        public virtual string UserID => null;

        public virtual string Contact => null;

        public virtual string Description => null;

        /// <summary>Whether reports are sent without asking; this host never sends them.</summary>
        public virtual bool ShouldAutoUploadCrashes() => false;
    }

    public static class CrashManager
    {
        static Context context;
        static string appId;
        static CrashManagerListener listener;

        public static void Register(Context context, string appIdentifier, CrashManagerListener listener)
        {
            var first = CrashManager.context == null;
            CrashManager.context = context;
            appId = appIdentifier;
            CrashManager.listener = listener;
            if (!first)
                return;
            AndroidEnvironment.UnhandledExceptionRaiser += (s, e) => WriteReport(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => WriteReport(e.ExceptionObject as Exception);
        }

        /// <summary>Writes the report: &lt;id&gt;.stacktrace, and &lt;id&gt;.user, .contact, .description when the listener gives them.</summary>
        static void WriteReport(Exception exception)
        {
            if (exception == null)
                return;
            var folder = Path.Combine(context.FilesDir, "crashes");
            Directory.CreateDirectory(folder);
            var id = Guid.NewGuid().ToString();
            var report = new StringBuilder()
                .AppendLine("App: " + appId)
                .AppendLine("Date: " + DateTime.UtcNow.ToString("u"))
                .AppendLine()
                .Append(exception);
            File.WriteAllText(Path.Combine(folder, id + ".stacktrace"), report.ToString());
            Write(folder, id + ".user", () => listener?.UserID);
            Write(folder, id + ".contact", () => listener?.Contact);
            Write(folder, id + ".description", () => listener?.Description);
            Log.Error("HockeyApp", "crash report written: " + Path.Combine(folder, id + ".stacktrace"));
        }

        // A listener that fails while the app is crashing leaves its part out of the report.
        static void Write(string folder, string name, Func<string> part)
        {
            string text;
            try
            {
                text = part();
            }
            catch (Exception)
            {
                return;
            }
            if (text != null)
                File.WriteAllText(Path.Combine(folder, name), text);
        }
    }
}
