/*
 * Turns Android's callback-based permission requests into tasks. A request that needs the user
 * gets a fresh request code and a TaskCompletionSource stored under that code. The result callback
 * looks the code up, removes it and completes the task. When everything is already granted, the
 * task completes at once and no request is made.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content.PM;
using Android.Runtime;
using Xamarin.Forms.Platform.Android;

namespace Common.Droid.Controls
{
    /// <summary>
    /// The library's base activity: runtime permission requests as awaitable tasks, completed from
    /// OnRequestPermissionsResult.
    /// </summary>
    public class ExtentedFormsAppCompatActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Pending tasks keyed by request code; an entry lives from its request until its result
        /// arrives.
        /// </summary>
        readonly Dictionary<int, TaskCompletionSource<bool>> pendingRequests = new Dictionary<int, TaskCompletionSource<bool>>();
        /// <summary>
        /// Incremented before each request, so the first code is 1 and codes are not reused within
        /// one activity instance.
        /// </summary>
        int lastRequestCode;

        /// <summary>True when every permission is granted, asking the user for those that are not.</summary>
        public Task<bool> RequestPermissionsAsync(params string[] permissions)
        {
            // If any permission is missing, all of them are requested together, including those
            // already granted.
            if (permissions.All(p => CheckSelfPermission(p) == Permission.Granted))
                return Task.FromResult(true);
            var request = new TaskCompletionSource<bool>();
            pendingRequests[++lastRequestCode] = request;
            RequestPermissions(permissions, lastRequestCode);
            return request.Task;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // A code with no entry here is left to the base call alone.
            if (pendingRequests.TryGetValue(requestCode, out var request))
            {
                pendingRequests.Remove(requestCode);
                // The task is true only when every returned result is Granted.
                request.SetResult(grantResults.All(g => g == Permission.Granted));
            }
        }
    }
}
