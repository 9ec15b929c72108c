// Stand-in for the BottomNav bottom-navigation library: the badge a tab shows, read from the attached
// property "Badge" of the tabbed page's type, as the library's renderer draws it.
using System.Reflection;
using Xamarin.Forms;

namespace BottomNav.Controls
{
    public static class TabBadge
    {
        public static string Get(TabbedPage tabbedPage, Page tab)
        {
            var property = tabbedPage.GetType().GetField("BadgeProperty", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as BindableProperty;
            return property == null ? null : tab.GetValue(property) as string;
        }
    }
}
