// Stand-in for Xamarin.Forms.Forms of Xamarin.Forms.Platform.Android: Init installs the platform services
// Xamarin.Forms needs (Device.PlatformServices, Device.Info, ISystemResourcesProvider, the main thread).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static readonly object gate = new object();

        public static bool IsInitialized { get; private set; }

        /// <summary>The activity handed to the last Init.</summary>
        public static Context Context { get; private set; }

        /// <summary>Every uri the app asked the device to open (Device.OpenUri), oldest first.</summary>
        public static IList<Uri> OpenedUris => AndroidPlatformServices.OpenedUris;

        public static void Init(Context activity, Bundle bundle)
        {
            lock (gate)
            {
                Context = activity;
                if (IsInitialized)
                    return;
                Device.PlatformServices = new AndroidPlatformServices();
                Device.Info = new AndroidDeviceInfo();
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.Register<ISystemResourcesProvider, ResourcesProvider>();
                // Registers the [assembly: Dependency] services, effects and their ResolutionGroupName of every loaded assembly.
                Registrar.RegisterAll(new Type[0]);
                IsInitialized = true;
            }
        }
    }
}
