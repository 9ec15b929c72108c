using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Common.Utilities;
using Newtonsoft.Json;
using Plugin.Connectivity;

namespace FM.Service
{
    /// <summary>
    /// The FM web-service client. Every call is an HTTP POST of its arguments, as a JSON array, to
    /// {WS.EndPoint}/mobile/{operation}; the calls themselves live in the area partials.
    /// </summary>
    public partial class MobilePMServiceClient
    {
        static readonly HttpClient http = new HttpClient();
        static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };

        /// <summary>The token the server gave at sign-in, sent with every call in the header X-FM-Session.</summary>
        public string Session { get; set; }

        protected internal async Task<T> CallAsync<T>(string operation, params object[] args)
        {
            // Without a connection the device reaches no server.
            if (!CrossConnectivity.Current.IsConnected)
                throw new InvalidOperationException(L.T("No internet connection"));
            var url = (WS.EndPoint ?? "").TrimEnd('/') + "/mobile/" + operation;
            // A lone null argument arrives as a null array.
            var body = JsonConvert.SerializeObject(args ?? new object[] { null }, jsonSettings);
            using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") })
            {
                if (Session != null)
                    request.Headers.Add("X-FM-Session", Session);
                using (var response = await http.SendAsync(request).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new ServiceException(XElement.Parse(text));
                    return JsonConvert.DeserializeObject<T>(text, jsonSettings);
                }
            }
        }

        /// <summary>Runs the call and hands its result to onResult, or the failure (with the error answer's XML, if any) to onError.</summary>
        protected internal async void Begin<T>(string operation, object[] args, Action<Exception, XElement> onError, Action<T> onResult)
        {
            T result;
            try
            {
                result = await CallAsync<T>(operation, args);
            }
            catch (Exception e)
            {
                onError?.Invoke(e, (e as ServiceException)?.Xml);
                return;
            }
            onResult?.Invoke(result);
        }
    }
}
