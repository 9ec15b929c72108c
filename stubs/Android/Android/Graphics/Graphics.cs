// Stand-in for Android.Graphics (Android API): Color and the PaintFlags a TextView draws with.
using System;

namespace Android.Graphics
{
    [Flags]
    public enum PaintFlags
    {
        AntiAlias = 1,
        UnderlineText = 8,
        StrikeThruText = 16
    }

    public struct Color
    {
        public Color(int r, int g, int b, int a)
        {
            ToArgb = a << 24 | r << 16 | g << 8 | b;
        }

        public int ToArgb { get; }

        public static Color Transparent => new Color(0, 0, 0, 0);
    }
}
