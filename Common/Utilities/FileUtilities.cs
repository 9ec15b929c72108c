using System;
using System.IO;
using System.Linq;

namespace Common.Utilities
{
    public enum FileClass
    {
        Image,
        PDF,
        Other
    }

    public static class FileUtilities
    {
        static readonly string[] imageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic" };

        /// <summary>The kind of file a path or URL names, by its extension (a query string is ignored).</summary>
        public static FileClass GetFileType(string pathOrUrl)
        {
            if (string.IsNullOrEmpty(pathOrUrl))
                return FileClass.Other;
            var path = pathOrUrl.Split('?', '#')[0];
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".pdf")
                return FileClass.PDF;
            return imageExtensions.Contains(extension) ? FileClass.Image : FileClass.Other;
        }
    }
}
