using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// A TabbedPage with tab badges, a selected-tab colour and selection by index.
    /// </summary>
    public class ExtendedTabbedPage : TabbedPage
    {
        /// <summary>The badge text a tab page shows on its tab; null shows no badge.</summary>
        public static readonly BindableProperty BadgeProperty =
            BindableProperty.CreateAttached("Badge", typeof(string), typeof(ExtendedTabbedPage), null);

        public static string GetBadge(BindableObject tabPage) => (string)tabPage.GetValue(BadgeProperty);

        public Color SelectedItemColor
        {
            get => SelectedTabColor;
            set => SelectedTabColor = value;
        }

        /// <summary>The tab chosen when an index is out of range or no tab is selected yet.</summary>
        public int DefaultTabIndex { get; set; }

        public int CurrentTab
        {
            get
            {
                var index = CurrentPage == null ? -1 : Children.IndexOf(CurrentPage);
                return index >= 0 ? index : DefaultTabIndex;
            }
        }

        /// <summary>An index without a tab is ignored; null or empty text removes the badge.</summary>
        public void SetBadge(int tabIndex, string badge)
        {
            if (tabIndex < 0 || tabIndex >= Children.Count)
                return;
            Children[tabIndex].SetValue(BadgeProperty, string.IsNullOrEmpty(badge) ? null : badge);
        }

        /// <summary>An index without a tab selects DefaultTabIndex (or the first tab).</summary>
        public void SetCurrentPage(int tabIndex)
        {
            if (Children.Count == 0)
                return;
            if (tabIndex < 0 || tabIndex >= Children.Count)
                tabIndex = DefaultTabIndex >= 0 && DefaultTabIndex < Children.Count ? DefaultTabIndex : 0;
            CurrentPage = Children[tabIndex];
        }
    }
}
