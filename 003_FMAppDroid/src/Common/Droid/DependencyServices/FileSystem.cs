/*
 * Implements IFileSystem over System.IO, resolving every path argument against the app's files
 * folder through Full. Path.Combine returns its second argument unchanged when that argument is
 * rooted, so an absolute path is used as given.
 */
using System.Collections.Generic;
using System.IO;
using Common.DependencyServices;

namespace Common.Droid.DependencyServices
{
    /// <summary>The app's files folder and cache folder; a relative path is taken under the files folder.</summary>
    public class FileSystem : IFileSystem
    {
        public string RootFolderPath => Android.App.Application.Context.FilesDir;

        public string CacheFolderPath => Android.App.Application.Context.CacheDir;

        string Full(string path) => Path.Combine(RootFolderPath, path);

        public bool FileExists(string path) => File.Exists(Full(path));

        public bool DirectoryExists(string path) => Directory.Exists(Full(path));

        public void DeleteFile(string path) => File.Delete(Full(path));

        public Stream OpenStreamRead(string path) => File.OpenRead(Full(path));

        public void WriteStream(string path, Stream stream)
        {
            // Parent folders are created first. File.Create then replaces any existing file, and
            // the stream is copied from its current position.
            Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
            using (var file = File.Create(Full(path)))
                stream.CopyTo(file);
        }

        public byte[] ReadAllBytes(string path) => File.ReadAllBytes(Full(path));

        /// <summary>
        /// A missing folder gives an empty sequence; files found are returned as full paths, not
        /// relative to the files folder.
        /// </summary>
        public IEnumerable<string> GetDirectoryFiles(string path, bool recursive) =>
            Directory.Exists(Full(path)) ? Directory.GetFiles(Full(path), "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly) : new string[0];
    }
}
