using System.Collections.Generic;
using System.IO;

namespace Common.DependencyServices
{
    /// <summary>
    /// The app's files: RootFolderPath holds settings, outbox and photos; CacheFolderPath holds
    /// what can be downloaded again.
    /// </summary>
    public interface IFileSystem
    {
        string RootFolderPath { get; }
        string CacheFolderPath { get; }
        bool FileExists(string path);
        bool DirectoryExists(string path);
        void DeleteFile(string path);
        Stream OpenStreamRead(string path);
        /// <summary>Writes the stream to the file, creating its folder.</summary>
        void WriteStream(string path, Stream stream);
        byte[] ReadAllBytes(string path);
        IEnumerable<string> GetDirectoryFiles(string path, bool recursive);
    }
}
