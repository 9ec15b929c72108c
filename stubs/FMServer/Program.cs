// Stands in for the FM web service: starts the server on 127.0.0.1 at the port FM_SERVER_PORT names (default 5080),
// and the version file's proxy at the port FM_PROXY_PORT names (default 5081).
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
            Console.WriteLine("FMServer listening on " + server.Url + ", version file proxy on " + proxy.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
