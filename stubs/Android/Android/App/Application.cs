// Stand-in for Android.App.Application (Xamarin.Android): the application's context.
namespace Android.App
{
    public class Application : Android.Content.Context
    {
        public static Android.Content.Context Context { get; } = new Application();
    }
}
