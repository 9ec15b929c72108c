using System;
using FMApp.DependencyServices;
using Xamarin.Forms;

namespace Common.Droid.DependencyServices
{
    /// <summary>
    /// The camera's Wi-Fi on Android: an app may not join or leave a network itself, so each switch
    /// opens the system's Wi-Fi settings, where the user picks the camera's network (or the regular one).
    /// </summary>
    public class NetworkClientService : INetworkClient
    {
        public const string WifiSettingsUri = "intent:#Intent;action=android.settings.WIFI_SETTINGS;end";

        public void SwitchToThetaWifi(string thetaName) => GoToWifiActivity();

        public void SwitchToRegularNetwork() => GoToWifiActivity();

        public void GoToWifiActivity()
        {
            Device.OpenUri(new Uri(WifiSettingsUri));
        }
    }
}
