// Stand-in for Android.Graphics.Drawables.Drawable (Android API).
namespace Android.Graphics.Drawables
{
    public abstract class Drawable
    {
    }
}
