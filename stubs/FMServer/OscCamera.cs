// Stands in for a 360-degree camera reached over its own Wi-Fi (Open Spherical Camera API, as the app's
// SharedOscClient and SphericalView speak it): POST osc/commands/execute and osc/commands/status, GET osc/info,
// the taken photos under files/ and the live preview. Its state: the client version, the session, the options
// and the pictures taken. A photo is a blank grey JPEG of the chosen resolution.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FMServer
{
    public class OscCamera
    {
        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();

        public string Url { get; }
        /// <summary>Version 1 needs a session for every command; version 2 needs none.</summary>
        public int ClientVersion { get; private set; } = 1;
        public string SessionId { get; private set; }
        public string CaptureMode { get; private set; } = "interval";
        public int Width { get; private set; } = 5376;
        public int Height { get; private set; } = 2688;
        /// <summary>False: a camera that takes clientVersion but leaves it out of its getOptions replies.</summary>
        public bool ReportsClientVersion { get; set; } = true;
        /// <summary>How many status polls a capture stays in progress before it is done.</summary>
        public int ProcessingPolls { get; set; } = 1;
        /// <summary>The file names of the pictures taken, in order.</summary>
        public List<string> Pictures { get; } = new List<string>();

        static readonly int[][] formats = { new[] { 5376, 2688 }, new[] { 2048, 1024 } };
        readonly Dictionary<string, int> pendingPolls = new Dictionary<string, int>();
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        int sessions;

        OscCamera(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
        }

        /// <summary>Starts the camera on 127.0.0.1 at the port (0: a free one).</summary>
        public static OscCamera Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var camera = new OscCamera(port);
            camera.listener.Start();
            Task.Run(camera.Serve);
            return camera;
        }

        public void Stop() => listener.Close();

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath.Trim('/');
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var request = string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
                if (path == "osc/commands/execute" && (string)request["name"] == "camera.getLivePreview")
                {
                    // One preview frame, in the multipart form the camera streams its frames in; blank, it needs the
                    // size of a 2560x1280 frame to be as long (over 10000 bytes) as a camera's frame with a picture in it.
                    var frame = BlankJpeg(2560, 1280);
                    var part = "--frame\r\nContent-Type: image/jpeg\r\nContent-Length: " + frame.Length + "\r\n\r\n";
                    // The frame starts at an odd offset, as a camera's may.
                    var head = Encoding.ASCII.GetBytes(part.Length % 2 == 1 ? part : "\n" + part);
                    response.ContentType = "multipart/x-mixed-replace; boundary=frame";
                    response.OutputStream.Write(head, 0, head.Length);
                    response.OutputStream.Write(frame, 0, frame.Length);
                    // The stream stays open, as a camera's does between its frames, until the camera stops.
                    while (listener.IsListening)
                        System.Threading.Thread.Sleep(100);
                }
                else if (path.StartsWith("files/") && TryGetFile(path.Substring(6), out var file))
                {
                    response.ContentType = "image/jpeg";
                    response.OutputStream.Write(file, 0, file.Length);
                }
                else
                {
                    object answer;
                    lock (gate)
                        answer = path == "osc/info" ? Info()
                            : path == "osc/commands/execute" ? Execute((string)request["name"], request["parameters"] as JObject ?? new JObject())
                            : path == "osc/commands/status" ? Status((string)request["id"])
                            : throw new OscError(404, "unknownCommand", path);
                    Write(response, 200, answer);
                }
            }
            catch (OscError e)
            {
                Write(response, e.Status, new { state = "error", error = new { code = e.Code, message = e.Message } });
            }
            finally
            {
                response.Close();
            }
        }

        static void Write(HttpListenerResponse response, int status, object answer)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        object Info() => new { manufacturer = "Stand-in", model = "OSC camera", apiLevel = new[] { 1, 2 }, api = new[] { "/osc/info", "/osc/commands/execute", "/osc/commands/status" } };

        object Execute(string name, JObject parameters)
        {
            if (name == "camera.startSession")
            {
                SessionId = "SID_" + (++sessions).ToString("0000");
                return Done(name, new { sessionId = SessionId, timeout = 180 });
            }
            // Version 1 answers only within the open session.
            if (ClientVersion == 1 && ((string)parameters["sessionId"] == null || (string)parameters["sessionId"] != SessionId))
                throw new OscError(400, "invalidSessionId", "The command needs the open session");
            switch (name)
            {
                case "camera.getOptions":
                    var options = new JObject();
                    foreach (var option in parameters["optionNames"]?.Values<string>() ?? Enumerable.Empty<string>())
                        if (option != "clientVersion" || ReportsClientVersion)
                            options[option] = GetOption(option);
                    return Done(name, new { options });
                case "camera.setOptions":
                    foreach (var option in (parameters["options"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                        SetOption(option.Name, option.Value);
                    return new { name, state = "done" };
                case "camera.takePicture":
                    if (CaptureMode != "image")
                        throw new OscError(403, "disabledCommand", "The camera is not in image mode");
                    var id = (Pictures.Count + pendingPolls.Count + 1).ToString();
                    pendingPolls[id] = ProcessingPolls;
                    return new { name, state = "inProgress", id, progress = new { completion = 0 } };
                default:
                    throw new OscError(400, "unknownCommand", name);
            }
        }

        JToken GetOption(string option)
        {
            switch (option)
            {
                case "clientVersion":
                    return ClientVersion;
                case "captureMode":
                    return CaptureMode;
                case "fileFormat":
                    return JObject.FromObject(new { type = "jpeg", width = Width, height = Height });
                case "fileFormatSupport":
                    return JArray.FromObject(formats.Select(f => new { type = "jpeg", width = f[0], height = f[1] }));
                default:
                    throw new OscError(400, "invalidParameterName", option);
            }
        }

        void SetOption(string option, JToken value)
        {
            switch (option)
            {
                case "clientVersion":
                    ClientVersion = (int)value;
                    break;
                case "captureMode":
                    CaptureMode = (string)value;
                    break;
                case "fileFormat":
                    var width = (int)value["width"];
                    var height = (int)value["height"];
                    if (!formats.Any(f => f[0] == width && f[1] == height))
                        throw new OscError(400, "invalidParameterValue", width + "x" + height);
                    Width = width;
                    Height = height;
                    break;
                case "_shutterVolume":
                    break;
                default:
                    throw new OscError(400, "invalidParameterName", option);
            }
        }

        /// <summary>A capture is processing for ProcessingPolls polls and done (with its file) from the next on.</summary>
        object Status(string id)
        {
            var file = "R00" + id.PadLeft(5, '0') + ".JPG";
            if (id != null && pendingPolls.TryGetValue(id, out var polls))
            {
                if (polls > 0)
                {
                    pendingPolls[id] = polls - 1;
                    return new { name = "camera.takePicture", state = "inProgress", id, progress = new { completion = 0.5 } };
                }
                pendingPolls.Remove(id);
                files[file] = BlankJpeg(Width, Height);
                Pictures.Add(file);
            }
            if (id == null || !Pictures.Contains(file))
                throw new OscError(400, "invalidParameterValue", "No command " + id);
            return new { name = "camera.takePicture", state = "done", id, results = new { fileUrl = Url + "files/" + file } };
        }

        bool TryGetFile(string name, out byte[] file)
        {
            lock (gate)
                return files.TryGetValue(name, out file);
        }

        static object Done(string name, object results) => new { name, state = "done", results };

        /// <summary>
        /// A baseline greyscale JPEG, every pixel mid-grey: each 8x8 block is coded as a zero DC difference and
        /// end-of-block, one bit each with single-code Huffman tables, so the scan is all zero bits.
        /// </summary>
        public static byte[] BlankJpeg(int width, int height)
        {
            var jpeg = new MemoryStream();
            void Segment(byte marker, params byte[] data)
            {
                jpeg.Write(new byte[] { 0xFF, marker, (byte)((data.Length + 2) >> 8), (byte)(data.Length + 2) }, 0, 4);
                jpeg.Write(data, 0, data.Length);
            }
            jpeg.Write(new byte[] { 0xFF, 0xD8 }, 0, 2);
            var quantisation = new byte[65];
            for (var i = 1; i < 65; i++)
                quantisation[i] = 1;
            Segment(0xDB, quantisation);
            Segment(0xC0, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0);
            var table = new byte[18];
            table[1] = 1;
            Segment(0xC4, table.Concat(new byte[] { 0x10 }).Concat(table.Skip(1)).ToArray());
            Segment(0xDA, 1, 1, 0x00, 0, 63, 0);
            var blocks = (long)((width + 7) / 8) * ((height + 7) / 8);
            var scan = new byte[(blocks * 2 + 7) / 8];
            var usedBits = (int)(blocks * 2 % 8);
            if (usedBits > 0)
                scan[scan.Length - 1] = (byte)(0xFF >> usedBits);
            jpeg.Write(scan, 0, scan.Length);
            jpeg.Write(new byte[] { 0xFF, 0xD9 }, 0, 2);
            return jpeg.ToArray();
        }

        class OscError : Exception
        {
            public int Status { get; }
            public string Code { get; }

            public OscError(int status, string code, string message) : base(message)
            {
                Status = status;
                Code = code;
            }
        }
    }
}
