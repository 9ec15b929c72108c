// Stand-in for Android.OS.Bundle (Android API): the saved instance state handed to OnCreate (a fresh start has none saved).
namespace Android.OS
{
    public sealed class Bundle
    {
    }
}
