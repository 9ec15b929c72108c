// Stands in for the web host of the app's version file: the app asks for it at the fixed URL App names, and a run
// points the standard http_proxy setting at this listener (127.0.0.1, port FM_PROXY_PORT), which answers a proxied
// GET of the file from State.MinimumVersions and refuses every other request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FMServer
{
    public partial class State
    {
        /// <summary>The lowest app version each platform may run (platform name: version), as the version file names it.</summary>
        public System.Collections.Generic.Dictionary<string, string> MinimumVersions { get; set; } = new System.Collections.Generic.Dictionary<string, string>();
    }

    public class VersionProxy
    {
        public const string FileName = "fmopgaverversions.xml";
        readonly TcpListener listener;
        readonly State state;

        public string Url { get; }

        VersionProxy(int port, State state)
        {
            this.state = state;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        }

        /// <summary>Starts the proxy on 127.0.0.1 at the port (0: a free one), answering from the server's state.</summary>
        public static VersionProxy Start(int port, State state)
        {
            var proxy = new VersionProxy(port, state);
            Task.Run(proxy.Serve);
            return proxy;
        }

        public void Stop()
        {
            listener.Stop();
        }

        async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var request = (await reader.ReadLineAsync() ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    var found = request.Length == 3 && request[0] == "GET" && request[1].EndsWith("/" + FileName);
                    var body = Encoding.UTF8.GetBytes(found
                        ? new XElement("versions", state.MinimumVersions.Select(v => new XElement(v.Key, v.Value))).ToString()
                        : "Not found");
                    var head = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Type: "
                        + (found ? "application/xml" : "text/plain") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head, 0, head.Length);
                    await stream.WriteAsync(body, 0, body.Length);
                }
            }
        }
    }
}
