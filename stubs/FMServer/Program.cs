// Stands in for the FM web service: starts the server on 127.0.0.1 at the port FM_SERVER_PORT names (default 5080),
// the version file's proxy at the port FM_PROXY_PORT names (default 5081) and the 360-degree camera at the port
// FM_CAMERA_PORT names (default 5082).
using System;
using System.Threading;

namespace FMServer
{
    static class Program
    {
        static void Main()
        {
            var setting = Environment.GetEnvironmentVariable("FM_SERVER_PORT");
            var server = Server.Start(string.IsNullOrEmpty(setting) ? 5080 : int.Parse(setting));
            var proxySetting = Environment.GetEnvironmentVariable("FM_PROXY_PORT");
            var proxy = VersionProxy.Start(string.IsNullOrEmpty(proxySetting) ? 5081 : int.Parse(proxySetting), server.State);
            var cameraSetting = Environment.GetEnvironmentVariable("FM_CAMERA_PORT");
            var camera = OscCamera.Start(string.IsNullOrEmpty(cameraSetting) ? 5082 : int.Parse(cameraSetting));
            Console.WriteLine("FMServer listening on " + server.Url + ", version file proxy on " + proxy.Url + ", camera on " + camera.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
