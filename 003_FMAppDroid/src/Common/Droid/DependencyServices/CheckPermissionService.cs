/*
 * Maps the shared Permission values to Android permission names and asks through the current
 * activity. The request happens only if that activity is an ExtentedFormsAppCompatActivity; any
 * other activity, or none, answers false at once. It can also send the user to the app's page in
 * the system settings.
 */
using System;
using System.Threading.Tasks;
using Common.DependencyServices;
using Common.Droid.Controls;
using Plugin.CurrentActivity;
using Xamarin.Forms;

namespace Common.Droid.DependencyServices
{
    /// <summary>Runtime permissions through the current activity; the user is asked once, Android remembers the answer.</summary>
    public class CheckPermissionService : ICheckPermissionService
    {
        public Task<bool> RequestPermission(Permission permission)
        {
            var activity = CrossCurrentActivity.Current.Activity as ExtentedFormsAppCompatActivity;
            // Without an activity of that type the answer is false, and the user is never asked.
            return activity == null ? Task.FromResult(false) : activity.RequestPermissionsAsync(AndroidPermissions(permission));
        }

        /// <summary>Opens the system's details page of this app, where its permissions are changed.</summary>
        public void OpenPermissionSettings()
        {
            // Reads the current activity's package name, so an activity must be current when this
            // is called.
            Device.OpenUri(new Uri("package:" + CrossCurrentActivity.Current.Activity.PackageName));
        }

        static string[] AndroidPermissions(Permission permission)
        {
            switch (permission)
            {
                case Permission.Camera:
                    return new[] { "android.permission.CAMERA" };
                case Permission.Location:
                    // Location asks for fine and coarse together, and the task is true only if
                    // both are granted.
                    return new[] { "android.permission.ACCESS_FINE_LOCATION", "android.permission.ACCESS_COARSE_LOCATION" };
                case Permission.Photos:
                    return new[] { "android.permission.READ_EXTERNAL_STORAGE" };
                default:
                    // Any other Permission value throws instead of returning a task.
                    throw new ArgumentOutOfRangeException(nameof(permission), permission, null);
            }
        }
    }
}
