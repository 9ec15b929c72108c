// Stand-in for Xamarin.Forms.Platform.Android.PlatformEffect: the base of an Android effect.
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms.Platform.Android
{
    public abstract class PlatformEffect : PlatformEffect<AViewGroup, AView>
    {
    }
}
