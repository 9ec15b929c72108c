// Stand-in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity: LoadApplication puts the Application
// on the text screen; the activity's start and stop become the Application's Start and Sleep.
using System;
using Android.App;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Unlike Xamarin.Forms, which lays the loaded application out as Android views, this stub
    /// draws it on a TextScreen that LoadApplication creates, and it sends the Application its
    /// Start, Resume and Sleep straight from OnStart and OnStop.
    /// </summary>
    public class FormsAppCompatActivity : Activity
    {
        Application application;
        bool started;

        public static int ToolbarResource { get; set; }

        public static int TabLayoutResource { get; set; }

        /// <summary>The screen showing the loaded application.</summary>
        public TextScreen Screen { get; private set; }

        protected void LoadApplication(Application application)
        {
            if (!Forms.IsInitialized)
                throw new InvalidOperationException("Call Forms.Init (Activity, Bundle) before LoadApplication");
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
            Window.HasContent = true;
            Screen = new TextScreen(application, this);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application == null)
                return;
            if (started)
                application.SendResume();
            else
                application.SendStart();
            started = true;
        }

        protected override void OnStop()
        {
            base.OnStop();
            application?.SendSleep();
        }
    }
}
