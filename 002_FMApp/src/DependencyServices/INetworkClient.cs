namespace FMApp.DependencyServices
{
  public enum LocationType
  {
    /// <summary>
    /// None is 0, so an unset value means no location.
    /// </summary>
    None = 0,
    Location2D,
    Location3D
  }


  /// <summary>
  /// Switches between a Theta camera's Wi-Fi and the regular network.
  /// </summary>
  public interface INetworkClient
  {
    /// <summary>
    /// Connect to the WIFI provided by the named wireless Theta camera
    /// </summary>
    void SwitchToThetaWifi(string thetaName);


    /// <summary>
    /// Disconnect from the specialized WIFI and restore the regular network
    /// </summary>
    void SwitchToRegularNetwork();


    /// <summary>
    /// Opens the system Wi-Fi settings screen.
    /// </summary>
    void GoToWifiActivity();
  }
}
