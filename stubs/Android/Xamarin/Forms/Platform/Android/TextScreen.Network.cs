// Stand-in for the device's network switch: offline/online flips the Connectivity plugin's state.
using Plugin.Connectivity;

namespace Xamarin.Forms.Platform.Android
{
    public sealed partial class TextScreen
    {
        static string SetConnected(bool connected)
        {
            CrossConnectivity.SetConnected(connected);
            return null;
        }
    }
}
