// Stand-in for Plugin.Connectivity's CrossConnectivity: the device starts connected; the text screen's
// `offline` / `online` commands and the tests switch it with CrossConnectivity.SetConnected, which raises
// ConnectivityChanged when the state changes, as the platform does when the network drops or returns.
using System;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        static readonly DeviceConnectivity device = new DeviceConnectivity();

        public static IConnectivity Current => device;

        /// <summary>Switches the network on or off; raises ConnectivityChanged only on a change.</summary>
        public static void SetConnected(bool connected)
        {
            device.Set(connected);
        }

        sealed class DeviceConnectivity : IConnectivity
        {
            public bool IsConnected { get; private set; } = true;

            public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

            public void Set(bool connected)
            {
                if (connected == IsConnected)
                    return;
                IsConnected = connected;
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = connected });
            }
        }
    }
}
