/*
 * Drives a camera over HTTP through OSC JSON endpoints: each command is posted to
 * osc/commands/execute as {"name": "camera.<command>", "parameters": …}, and the reply is parsed
 * into a dynamic object, or the string "error" on a non-success status. Init must run before the
 * other calls, because it creates the shared HttpClient and may fill SessionId, and later commands
 * read both. Init probes the client version with a one-second timeout, opens a session when
 * needed, switches to image capture and then replaces the client with one that has a ten-second
 * timeout. SetupResolution reads the supported formats and applies the first one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace FMApp.Common.Service
{
    public class SharedOscClient
    {
        /// <summary>
        /// Filled only by StartSession inside Init, and sent in the setOptions and takePicture
        /// bodies; it stays null when the camera already reports a nonzero version.
        /// </summary>
        public string SessionId; 
        public HttpClient Client;
        private bool resetOnce = false;

        public bool Initialized = false;

        /// <summary>
        /// The camera's host:port on its Wi-Fi, from the FM_CAMERA setting (127.0.0.1:5082 when unset).
        /// </summary>
        public static string CameraAddress => Environment.GetEnvironmentVariable("FM_CAMERA") ?? "127.0.0.1:5082";

        /// <summary>
        /// The nested Init(false) call builds its own client and sets photo mode, and then the
        /// outer call sets photo mode again and replaces the client once more.
        /// </summary>
        public async Task<bool> Init(bool retry = true)
        {
            Client = new HttpClient();
            Client.BaseAddress = new Uri(string.Format("http://{0}/", CameraAddress));

            // The short timeout makes an unreachable camera fail the first probe in about a
            // second.
            Client.Timeout = TimeSpan.FromMilliseconds(1000);

            int version;
            try
            {
                version = await GetClientVersion();
                // Reading 0 means the request did not succeed, so a session is opened and client
                // version 2 is set, then Init runs once more, without a retry of its own, to confirm
                // the version took effect; if it did not, Init returns false.
                if (version == 0)
                {
                    if (!retry)
                        return false;
                    SessionId = await StartSession();
                    await SetClientVersion(2);
                    if (!await Init(false))
                        return false;
                }
                else if (resetOnce)
                {
                    await SetClientVersion(1);
                    resetOnce = false;
                    await Init();
                }
            }
            catch(Exception)
            {
                // Any failure while probing, such as a timeout or a missing clientVersion field,
                // is treated like version 0 and gets one retry through a new session; if that also
                // fails, Init returns false.
                if (!retry)
                    return false;
                try
                {
                    SessionId = await StartSession();
                    await SetClientVersion(2);
                    if (!await Init(false))
                        return false;
                }
                catch(Exception)
                {
                    return false;
                }
            }

            await SetPhotoMode();

            // A started HttpClient keeps its timeout, so the longer one comes with a new client.
            Client = new HttpClient { BaseAddress = Client.BaseAddress, Timeout = TimeSpan.FromMilliseconds(10000) };
            // Reached only on a successful path; every early return false leaves this unset.
            Initialized = true;

            return true;
        }

        /// <summary>
        /// Uses the first format in the camera's list; an empty list makes the index throw.
        /// </summary>
        public async Task<bool> SetupResolution()
        {
            var resolutions = await GetFileFormatSupport();
            await SetImageResolution(resolutions[0]);

            return true;
        }

        /// <summary>
        /// When inputParams is null, the anonymous type has no parameters member, so the JSON has
        /// no parameters key at all.
        /// </summary>
        public async Task<object> ExecuteCommand(string command, object inputParams = null)
        {
            object body;
            if (inputParams == null)
            {
                body = new { name = "camera." + command };

            }
            else
            {
                body = new { name = "camera." + command, parameters = inputParams };
            }

            var result = await PerformPostRequest("osc/commands/execute", body);
            if (result.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<dynamic>(await result.Content.ReadAsStringAsync());
            else
                return "error";
        }

        /// <summary>
        /// Unlike ExecuteCommand, this always includes parameters, so a null value is serialized as
        /// "parameters": null by Newtonsoft's default settings.
        /// </summary>
        public async Task<byte[]> ExecuteCommandRaw(string command, object parameters = null)
        {
            var content = new { name = "camera." + command, parameters = parameters };
            // Returns the body bytes whatever the status code.
            var result = await PerformPostRequest("osc/commands/execute", content);

            return await result.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Posts {"name": command} to the status endpoint, while GetCommandStatus posts {"id":
        /// commandId} to the same endpoint.
        /// </summary>
        public async Task<object> GetCommandProgress(string command)
        {
            var content = new { name = command };
            var result = await PerformPostRequest("osc/commands/status", content);
            if (result.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<dynamic>(await result.Content.ReadAsStringAsync());
            else
                return "error";
        }

        public async Task<dynamic> GetCommandStatus(string commandId)
        {
            var content = new { id = commandId };
            var result = await PerformPostRequest("osc/commands/status", content);
            if (result.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<dynamic>(await result.Content.ReadAsStringAsync());
            else
                return "error";
        }

        public async Task<object> GetInfo()
        {
            var result = await PerformGetRequest("osc/info");
            if (result.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<dynamic>(await result.Content.ReadAsStringAsync());
            else
                return "error";
        }

        /// <summary>
        /// Uses whatever session Init left in SessionId.
        /// </summary>
        public async Task<dynamic> TakePicture()
        {

            return await ExecuteCommand("takePicture", new { sessionId = SessionId });
        }


        /// <summary>
        /// If ExecuteCommand returned "error", indexing that string with a string key fails at run
        /// time, and Init's catch handles it.
        /// </summary>
        private async Task<string> StartSession()
        {
            dynamic result = await ExecuteCommand("startSession");
            return result["results"]["sessionId"];
        }

        public async Task<object> SetClientVersion(int version)
        {

            return await ExecuteCommand("setOptions", new { sessionId = SessionId, options = new { clientVersion = version } });
        }

       

        public async Task<object> SetPhotoMode()
        {
            return await ExecuteCommand("setOptions", new { sessionId = SessionId, options = new { captureMode = "image" } });
        }

        /// <summary>
        /// Entries keep the camera's order; for example {"width":1920,"height":960} becomes a
        /// Resolution with Width 1920 and Height 960.
        /// </summary>
        public async Task<List<Resolution>> GetFileFormatSupport()
        {
            dynamic options = await ExecuteCommand("getOptions", new { optionNames = new string[] { "fileFormatSupport" } });
            var result = new List<Resolution>();

            foreach (var fileFormat in options["results"]["options"]["fileFormatSupport"])
            {
                result.Add(new Resolution
                {
                    Width = fileFormat["width"],
                    Height = fileFormat["height"]
                });
            }

            return result;
        }

        public async Task<object> SetImageResolution(Resolution res)
        {
            // The type is always "jpeg"; only width and height come from the argument.
            return await ExecuteCommand("setOptions", new { sessionId = SessionId, options = new { fileFormat = new { type = "jpeg", width = res.Width, height = res.Height } } });
        }

        /// <summary>
        /// These send no sessionId, and because they are async void, callers cannot await them or
        /// catch their exceptions.
        /// </summary>
        async void DisableShutterSound()
        {
            
            await ExecuteCommand("setOptions", new { options = new{ _shutterVolume = 0} });
        }

        async void EnableShutterSound()
        {

            await ExecuteCommand("setOptions", new { options = new { _shutterVolume = 100 } });
        }

        /// <summary>
        /// Builds the request itself rather than calling ExecuteCommand, so a non-success status
        /// yields 0, which Init reads as "no usable version".
        /// </summary>
        public async Task<int> GetClientVersion()
        {

            var content = new { name = "camera.getOptions", parameters = new { optionNames = new String[] { "clientVersion" } } };
            var result = await PerformPostRequest("osc/commands/execute", content);
            if (result.IsSuccessStatusCode)
            {
                dynamic status = JsonConvert.DeserializeObject<dynamic>(await result.Content.ReadAsStringAsync());
                return (status["results"]["options"]["clientVersion"] as JToken).Value<int>();
            }
            else
                return 0;
        }

        private async Task<HttpResponseMessage> PerformPostRequest(string url, object body = null)
        {
            if (body != null)
            {
                var json = JsonConvert.SerializeObject(body);
                var jsonContent = new StringContent(json, Encoding.UTF8, "application/json");
                return await Client.PostAsync(Client.BaseAddress + url, jsonContent);
            }
            else
                return await Client.PostAsync(Client.BaseAddress + url, null);

        }

        private async Task<HttpResponseMessage> PerformGetRequest(string url)
        {
            return await Client.GetAsync(Client.BaseAddress + url);
        }

        /// <summary>
        /// fileUri is passed as given, so it must be absolute or resolve against the base address;
        /// it uses the ten-second client once Init has finished.
        /// </summary>
        public async Task<byte[]> DownloadFile(string fileUri)
        {
            return await Client.GetByteArrayAsync(fileUri);
        }

        private bool disableSound = true;

        /// <summary>
        /// Sends the same takePicture command as TakePicture, using the current SessionId.
        /// </summary>
        public async Task Reset()
        {
            await ExecuteCommand("takePicture", new { sessionId = SessionId });
        }
    }

    /// <summary>
    /// Holds pixel dimensions read from fileFormatSupport and sent back in setOptions.
    /// </summary>
    public class Resolution
    {
        public int Width;
        public int Height;
    }
}
