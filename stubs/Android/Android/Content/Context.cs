// Stand-in for Android.Content.Context and Android.Content.PM's activity enums (Android API).
using System;
using System.IO;

namespace Android.Content
{
    public class Context
    {
        /// <summary>The installed package: on this host, the head assembly that holds the context's type.</summary>
        public string PackageName => GetType().Assembly.GetName().Name;

        /// <summary>The app's own folder: the setting FM_DATA, default ~/.fmapp.</summary>
        public string DataDir
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("FM_DATA");
                return string.IsNullOrEmpty(dir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fmapp") : dir;
            }
        }

        /// <summary>The app's private files: "files" in DataDir.</summary>
        public string FilesDir => Folder("files");

        /// <summary>Files the app can fetch again: "cache" in DataDir.</summary>
        public string CacheDir => Folder("cache");

        string Folder(string name)
        {
            var dir = Path.Combine(DataDir, name);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1
    }
}
