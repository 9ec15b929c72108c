using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Common.DependencyServices;

namespace FM.Common.Caching
{
    /// <summary>Downloaded files (e.g. PDFs) kept in the app's cache folder under their names.</summary>
    public class DataCache
    {
        /// <summary>A file held by the cache: where it came from and where it is.</summary>
        public class StreamResult
        {
            public string Url { get; set; }
            public string FilePath { get; set; }
        }

        static DataCache instance;

        public static DataCache Instance => instance ?? (instance = new DataCache("Data"));

        readonly string folderName;

        protected DataCache(string folderName)
        {
            this.folderName = folderName;
        }

        /// <summary>The path a file of the name is kept at (the folder is made when needed).</summary>
        public string GetLocalFilePath(string name)
        {
            var folder = Path.Combine(DependencyServiceFactory.FileSystem.CacheFolderPath, folderName);
            Directory.CreateDirectory(folder);
            var safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            return Path.Combine(folder, safe);
        }
    }

    /// <summary>Photos of reports, downloaded for offline use and kept under their URL.</summary>
    public class PhotoCache : DataCache
    {
        static readonly HttpClient http = new HttpClient();
        static PhotoCache instance;

        public static new PhotoCache Instance => instance ?? (instance = new PhotoCache());

        PhotoCache() : base("Photos")
        {
        }

        /// <summary>Downloads the photo (unless held already) and hands its file to onResult, or the failure to onError.</summary>
        public async void DownloadAndAdd(string url, Action<Exception, string> onError, Action<List<StreamResult>> onResult)
        {
            var path = GetLocalFilePath(url);
            try
            {
                if (!File.Exists(path))
                {
                    var bytes = await http.GetByteArrayAsync(url);
                    File.WriteAllBytes(path, bytes);
                }
            }
            catch (Exception e)
            {
                onError?.Invoke(e, url);
                return;
            }
            onResult?.Invoke(new List<StreamResult> { new StreamResult { Url = url, FilePath = path } });
        }
    }
}
