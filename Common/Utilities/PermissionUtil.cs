using System.Threading.Tasks;
using Common.DependencyServices;
using Xamarin.Forms;

namespace Common.Utilities
{
    public static class PermissionUtil
    {
        /// <summary>True when the permission is granted, asking the user if needed.</summary>
        public static Task<bool> RequestPermission(Permission permission)
        {
            return DependencyService.Get<ICheckPermissionService>().RequestPermission(permission);
        }

        /// <summary>Opens the system settings of this app on the main thread.</summary>
        public static void OpenPermissionSettings()
        {
            Device.BeginInvokeOnMainThread(() => DependencyService.Get<ICheckPermissionService>().OpenPermissionSettings());
        }
    }
}
