// Stand-in for Android starting the app: finds the activity marked MainLauncher in the head (FMAppDroid),
// creates it on the main thread, runs its OnCreate and OnStart, then shows the text screen until `quit`.
using System;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
    public static class Host
    {
        public static int Main()
        {
            FormsAppCompatActivity activity;
            try
            {
                activity = Launch();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            activity.Screen.Run(Console.In, Console.Out);
            Stop(activity);
            return 0;
        }

        /// <summary>Creates and starts the head's launcher activity; it has loaded the app onto its Screen.</summary>
        public static FormsAppCompatActivity Launch()
        {
            var head = Assembly.Load("FMAppDroid");
            var type = head.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                ?? throw new InvalidOperationException("FMAppDroid has no activity marked MainLauncher");
            FormsAppCompatActivity activity = null;
            Looper.MainLooper.Send(() =>
            {
                activity = (FormsAppCompatActivity)Activator.CreateInstance(type);
                activity.PerformCreate(null);
                activity.PerformStart();
            });
            var crash = Looper.MainLooper.TakeCrash();
            if (crash != null)
                throw new InvalidOperationException("The app stopped while starting: " + crash, crash);
            if (activity.Screen == null)
                throw new InvalidOperationException(type.Name + " loaded no application");
            return activity;
        }

        /// <summary>The activity leaves the screen: the app goes to sleep.</summary>
        public static void Stop(FormsAppCompatActivity activity)
        {
            Looper.MainLooper.Send(activity.PerformStop);
        }
    }
}
