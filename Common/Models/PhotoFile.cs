using System.Collections.Generic;

namespace Common.Models
{
    /// <summary>
    /// A photo taken or picked by the user; EditedImageBytes is what is sent (the photo after
    /// any drawing on it, else as taken).
    /// </summary>
    public class PhotoFile
    {
        public byte[] OriginalImageBytes { get; set; }

        byte[] editedImageBytes;
        public byte[] EditedImageBytes
        {
            get { return editedImageBytes ?? OriginalImageBytes; }
            set { editedImageBytes = value; }
        }

        /// <summary>EXIF tags written into the photo, e.g. ("DateTime", "2024:01:31 12:00:00").</summary>
        public List<KeyValuePair<string, string>> ExifInfo { get; set; } = new List<KeyValuePair<string, string>>();
    }

    public static class PhotoFileConfiguration
    {
        /// <summary>Photos are scaled so that the longer side is at most this many pixels.</summary>
        public static int QuadraticPhotoSideLength { get; set; } = 1024;
    }
}
