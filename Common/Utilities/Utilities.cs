using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;

namespace Common.Utilities
{
    public static class Utilities
    {
        /// <summary>
        /// The URL with https instead of http; a local address (no certificate) keeps http.
        /// </summary>
        public static string HTTPSify(this string url)
        {
            if (url == null || !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return url;
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback)
                return url;
            return "https://" + url.Substring("http://".Length);
        }

        /// <summary>The text with every character a file name cannot hold replaced by '_'.</summary>
        public static string SanitizePath(this string name)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>Moves the child behind the grid's other children.</summary>
        public static void LowerChild(Grid grid, View child)
        {
            grid.LowerChild(child);
        }
    }
}
