// Stand-in for Android.App.Activity and ActivityAttribute (Android API): the activity lifecycle the host drives and runtime permissions.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.App
{
    public class Activity : Context
    {
        bool calledSuper;

        public Window Window { get; } = new Window();

        /// <summary>The theme resource id last set with SetTheme.</summary>
        public int ThemeResId { get; private set; }

        public bool IsFinishing { get; private set; }

        public virtual void SetTheme(int resid)
        {
            ThemeResId = resid;
        }

        public virtual void Finish()
        {
            IsFinishing = true;
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
            calledSuper = true;
        }

        protected virtual void OnStart()
        {
            calledSuper = true;
        }

        protected virtual void OnStop()
        {
            calledSuper = true;
        }

        /// <summary>Shows the system's permission question and gives the user's answer; set by the screen.</summary>
        internal static Func<string, Task<bool>> AskUser;

        // Android keeps an app's runtime permission grants across starts; here in the data folder.
        string GrantsFile => Path.Combine(FilesDir, "granted_permissions");

        public Permission CheckSelfPermission(string permission) =>
            File.Exists(GrantsFile) && File.ReadAllLines(GrantsFile).Contains(permission) ? Permission.Granted : Permission.Denied;

        /// <summary>Asks the user for the permissions not granted yet; the answer comes to OnRequestPermissionsResult.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            var missing = permissions.Where(p => CheckSelfPermission(p) != Permission.Granted).ToList();
            var label = GetType().GetCustomAttributes(typeof(ActivityAttribute), false).OfType<ActivityAttribute>().FirstOrDefault()?.Label ?? GetType().Name;
            var names = string.Join(", ", missing.Select(p => p.Substring(p.LastIndexOf('.') + 1).Replace('_', ' ').ToLowerInvariant()));
            var answer = missing.Count == 0 ? Task.FromResult(true) : AskUser?.Invoke($"Allow {label} to use: {names}?") ?? Task.FromResult(false);
            answer.ContinueWith(t => Looper.MainLooper.Post(() =>
            {
                if (t.Result && missing.Count > 0)
                    File.AppendAllLines(GrantsFile, missing);
                OnRequestPermissionsResult(requestCode, permissions, permissions.Select(CheckSelfPermission).ToArray());
            }));
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Log.Info("Activity", $"permissions {string.Join(", ", permissions)}: {string.Join(", ", grantResults)}");
        }

        // What Android's ActivityThread does: each lifecycle call must reach the base implementation.
        internal void PerformCreate(Bundle bundle)
        {
            // A newly created activity's app waits only on its own work.
            Android.OS.Looper.MainLooper.NewContext();
            Perform(() => OnCreate(bundle), "onCreate");
        }
        internal void PerformStart() => Perform(OnStart, "onStart");
        internal void PerformStop() => Perform(OnStop, "onStop");

        void Perform(Action call, string name)
        {
            calledSuper = false;
            call();
            if (!calledSuper)
                throw new InvalidOperationException($"Activity {GetType().FullName} did not call through to super.{name}()");
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }
}
