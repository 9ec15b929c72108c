using System.IO;
using System.Security.Cryptography;
using System.Text;
using Common.DependencyServices;
using Plugin.Connectivity;
using Xamarin.Forms;

namespace Common.Droid.DependencyServices
{
    public class AppUtils : IAppUtils
    {
        /// <summary>Where the camera and the photo editor leave their temporary photo files: "TempPhotos" in the cache.</summary>
        public static string TempPhotoFolder => Path.Combine(Android.App.Application.Context.CacheDir, "TempPhotos");

        public bool IsInternetAvailable() => CrossConnectivity.Current.IsConnected;

        public void CleanUpPhotoFiles()
        {
            if (!Directory.Exists(TempPhotoFolder))
                return;
            foreach (var file in Directory.GetFiles(TempPhotoFolder))
                File.Delete(file);
        }

        public Size GetDeviceDimensions() => Device.Info.ScaledScreenSize;

        // Android lays the app out below the status bar and above the navigation bar, so nothing is inset.
        public Thickness GetSafeAreaInset() => new Thickness(0);

        public string HashMD5(string text)
        {
            using (var md5 = MD5.Create())
            {
                var hash = new StringBuilder();
                foreach (var b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    hash.Append(b.ToString("x2"));
                return hash.ToString();
            }
        }
    }
}
