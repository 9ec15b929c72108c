/*
 * Defines an attached boolean on any bindable object that says whether the iOS edge swipe may pop
 * the page. It defaults to true; this class only stores the value.
 */
using Xamarin.Forms;

namespace Common.Extensions
{
    public static class ContentPageExtensions
    {
        /// <summary>Whether the iOS edge swipe may pop the page.</summary>
        public static readonly BindableProperty IOSSwipeBackEnabledProperty =
            BindableProperty.CreateAttached("IOSSwipeBackEnabled", typeof(bool), typeof(ContentPageExtensions), true);

        /// <summary>
        /// Returns true for a page where the value was never set.
        /// </summary>
        public static bool GetIOSSwipeBackEnabled(BindableObject page) => (bool)page.GetValue(IOSSwipeBackEnabledProperty);

        public static void SetIOSSwipeBackEnabled(BindableObject page, bool value) => page.SetValue(IOSSwipeBackEnabledProperty, value);
    }
}
