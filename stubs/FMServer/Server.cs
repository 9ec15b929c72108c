// Stands in for the FM web service: POST /mobile/{operation} with a JSON array of arguments, answered from State.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FMServer
{
    /// <summary>
    /// The server. Each area's handlers sit in a partial file (Handlers.X.cs) with an instance method named
    /// Register...Handlers() that calls Register(operation, handler); the constructor runs every such method.
    /// Requests are served one at a time, so a handler may read and change State freely.
    /// </summary>
    public partial class Server
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Func<JArray, object>> handlers = new Dictionary<string, Func<JArray, object>>();
        readonly Dictionary<string, Func<string, byte[]>> downloads = new Dictionary<string, Func<string, byte[]>>();
        static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };

        public string Url { get; }
        public State State { get; }

        /// <summary>The signed-in user of the request being served.</summary>
        protected User CurrentUser { get; private set; }

        Server(int port, State state)
        {
            State = state;
            Url = "http://127.0.0.1:" + port + "/";
            foreach (var method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(m => m.Name.StartsWith("Register") && m.Name.EndsWith("Handlers") && m.GetParameters().Length == 0))
                method.Invoke(this, null);
            listener.Prefixes.Add(Url);
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        /// <summary>Starts a server on 127.0.0.1 at the port (0: a free one), seeded from the data file (default: data.json beside it).</summary>
        public static Server Start(int port, string dataFile = null)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var state = State.Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
            var server = new Server(port, state);
            server.listener.Start();
            Task.Run(server.Serve);
            return server;
        }

        public void Stop()
        {
            listener.Close();
        }

        protected void Register(string operation, Func<JArray, object> handler)
        {
            handlers[operation] = handler;
        }

        /// <summary>Serves GET {Url}{prefix}{name} (no session needed, as an image view fetches it) with the bytes the handler makes of name.</summary>
        protected void RegisterDownload(string prefix, Func<string, byte[]> handler)
        {
            downloads[prefix] = handler;
        }

        /// <summary>A 1x1 white PNG: the blank placeholder for photos, tiles and screenshots.</summary>
        public static byte[] BlankPng()
        {
            return Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC");
        }

        /// <summary>
        /// The user's session token: their e-mail and a hash of e-mail and password. It outlives a restart of the
        /// server, and stops working when the password changes.
        /// </summary>
        protected static string SessionOf(User user)
        {
            using (var sha = SHA256.Create())
                return user.Email + ":" + Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(user.Email + "\n" + user.Password)));
        }

        /// <summary>The user a session token belongs to; an error answer for an unknown user or a changed password.</summary>
        User UserOf(string session)
        {
            var email = session.Substring(0, Math.Max(0, session.LastIndexOf(':')));
            var user = State.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))
                ?? throw new FaultException("UnknownUser", "Unknown user: " + email);
            return SessionOf(user) == session ? user : throw new FaultException("UnknownUser", "Unknown user: Wrong password");
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (HttpListenerException)
                {
                    // The app went away before the answer was written.
                }
            }
        }

        void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            byte[] bytes;
            try
            {
                var path = context.Request.Url.AbsolutePath;
                var download = downloads.FirstOrDefault(d => path.StartsWith("/" + d.Key));
                if (context.Request.HttpMethod == "GET" && download.Value != null)
                {
                    bytes = download.Value(Uri.UnescapeDataString(path.Substring(download.Key.Length + 1)));
                    response.ContentType = path.EndsWith(".pdf") ? "application/pdf" : path.EndsWith(".png") ? "image/png" : "application/octet-stream";
                }
                else
                {
                    bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Call(context.Request, path), jsonSettings));
                    response.ContentType = "application/json";
                }
                response.StatusCode = 200;
            }
            catch (Exception e)
            {
                var xml = new XElement("Error", new XElement("Type", (e as FaultException)?.Type ?? e.GetType().Name), new XElement("Message", e.Message));
                bytes = Encoding.UTF8.GetBytes(xml.ToString());
                response.StatusCode = 500;
                response.ContentType = "application/xml";
            }
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        object Call(HttpListenerRequest request, string path)
        {
            if (request.HttpMethod != "POST" || !path.StartsWith("/mobile/"))
                throw new FaultException("NotFound", "No such path: " + path);
            var operation = path.Substring("/mobile/".Length);
            if (!handlers.TryGetValue(operation, out var handler))
                throw new FaultException("UnknownOperation", "Unknown operation: " + operation);
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                text = reader.ReadToEnd();
            var session = request.Headers["X-FM-Session"];
            if (session == null && operation != "Login")
                throw new FaultException("Session", "Not signed in");
            CurrentUser = session == null ? null : UserOf(session);
            return handler(string.IsNullOrWhiteSpace(text) ? new JArray() : JArray.Parse(text));
        }
    }
}
