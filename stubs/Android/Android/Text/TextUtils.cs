// Stand-in for Android.Text.TextUtils (Android API): where a too-long line is cut.
namespace Android.Text
{
    public static class TextUtils
    {
        public enum TruncateAt
        {
            None,
            Start,
            Middle,
            End
        }
    }
}
