// Stand-in for Android.Widget.TextView (Android API): the text drawing settings an effect changes.
using Android.Graphics;
using Android.Text;

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public PaintFlags PaintFlags { get; set; }

        /// <summary>Extra space between letters, in ems.</summary>
        public float LetterSpacing { get; set; }

        public TextUtils.TruncateAt Ellipsize { get; set; }

        public int MaxLines { get; private set; } = int.MaxValue;

        public void SetMaxLines(int maxLines) => MaxLines = maxLines;
    }
}
