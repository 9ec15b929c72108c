using Xamarin.Forms;

namespace Common.DependencyServices
{
    public interface IAppUtils
    {
        bool IsInternetAvailable();
        /// <summary>Deletes the temporary photo files left by the camera and the photo editor.</summary>
        void CleanUpPhotoFiles();
        /// <summary>The screen size in device-independent units.</summary>
        Size GetDeviceDimensions();
        Thickness GetSafeAreaInset();
        /// <summary>Lower-case hex MD5 of the UTF-8 text.</summary>
        string HashMD5(string text);
    }
}
