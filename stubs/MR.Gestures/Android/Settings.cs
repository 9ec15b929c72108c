// Stand-in for the MR.Gestures package's Android settings: the licence key the app sets at start is kept
// as given; nothing here makes, reads or checks keys.
namespace MR.Gestures.Android
{
    public static class Settings
    {
        public static string LicenseKey { get; set; }
    }
}
