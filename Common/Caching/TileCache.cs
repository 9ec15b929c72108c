using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Common.DependencyServices;

namespace Common.Caching
{
    /// <summary>
    /// Files of drawings (properties and tiles) by URL, kept in the cache folder once downloaded.
    /// </summary>
    public class TileCache
    {
        public class Result
        {
            public string Url { get; set; }
            public Stream Stream { get; set; }
        }

        public static TileCache Instance { get; } = new TileCache();

        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Gets each URL from the cache, or downloads and keeps it, in the background. onResult
        /// gets the files in the order of the URLs; the first failure goes to onError instead.
        /// </summary>
        public void GetOrDownload(List<string> urls, Action<Exception> onError, Action<List<Result>> onResult)
        {
            Task.Run(async () =>
            {
                var results = new List<Result>();
                foreach (var url in urls)
                    results.Add(new Result { Url = url, Stream = new MemoryStream(await GetAsync(url).ConfigureAwait(false)) });
                return results;
            }).ContinueWith(t =>
            {
                if (t.IsFaulted)
                    onError?.Invoke(t.Exception.InnerException);
                else
                    onResult?.Invoke(t.Result);
            });
        }

        async Task<byte[]> GetAsync(string url)
        {
            var path = CachePath(url);
            if (File.Exists(path))
                return File.ReadAllBytes(path);
            var data = await client.GetByteArrayAsync(url).ConfigureAwait(false);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return data;
        }

        static string CachePath(string url)
        {
            using (var md5 = MD5.Create())
            {
                var hash = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(url)).Select(b => b.ToString("x2")));
                return Path.Combine(DependencyServiceFactory.FileSystem.CacheFolderPath, "TileCache", hash);
            }
        }
    }
}
