using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Common.Utilities
{
    /// <summary>Downloads a file by URL.</summary>
    public class SimpleHttpClient
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Downloads the file and hands its content to onStream; a failed download goes to onError.
        /// </summary>
        public async Task DownloadStreamAsync(string url, Func<Stream, Task> onStream, Action<Exception> onError)
        {
            Stream stream;
            try
            {
                stream = new MemoryStream(await client.GetByteArrayAsync(url).ConfigureAwait(false));
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is ArgumentException || e is InvalidOperationException)
            {
                onError?.Invoke(e);
                return;
            }
            using (stream)
                await onStream(stream).ConfigureAwait(false);
        }
    }
}
