// Stands in for the FM web service: starts the server on 127.0.0.1 at the port FM_SERVER_PORT names (default 5080).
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
            Console.WriteLine("FMServer listening on " + server.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
