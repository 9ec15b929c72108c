using Android.App;
using Android.OS;
using Common.DependencyServices;
using Common.Droid.DependencyServices;
using Plugin.CurrentActivity;
using Xamarin.Forms;

namespace Common.Droid.Utils
{
    public static class CommonUtils
    {
        /// <summary>
        /// Called from the launcher activity's OnCreate: remembers the activity and registers the
        /// Android implementations of the library's platform services.
        /// </summary>
        public static void CommonInit(Activity activity, Bundle bundle)
        {
            CrossCurrentActivity.Current.Init(activity, bundle);
            DependencyService.Register<IAppSettings, AppSettings>();
            DependencyService.Register<IFileSystem, FileSystem>();
            DependencyService.Register<IAppUtils, AppUtils>();
            DependencyService.Register<ICheckPermissionService, CheckPermissionService>();
            DependencyService.Register<IPhotoUtil, PhotoUtil>();
            DependencyService.Register<FMApp.DependencyServices.INetworkClient, NetworkClientService>();
        }
    }
}
