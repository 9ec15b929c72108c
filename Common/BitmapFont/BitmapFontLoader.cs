using System.IO;

namespace Common.BitmapFont
{
    public static class BitmapFontLoader
    {
        /// <summary>An embedded resource of this library by its full name, e.g. "Common.Resources.SpotTexture.png"; null when there is none.</summary>
        public static Stream GetEmbeddedResource(string name)
        {
            return typeof(BitmapFontLoader).Assembly.GetManifestResourceStream(name);
        }
    }
}
