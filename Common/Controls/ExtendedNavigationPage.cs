using System.Linq;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// A NavigationPage that tells its pages when they leave: a page popped or removed from the
    /// stack, and every page of the stack when the navigation page itself is dropped (popped as a
    /// modal, removed from a tab bar or replaced as the main page), is disposed (IPoppingPage)
    /// and, for an ExtendedContentPage, raises Popped.
    /// </summary>
    public class ExtendedNavigationPage : NavigationPage
    {
        private bool hadParent;

        public ExtendedNavigationPage(Page root) : base(root)
        {
            ChildRemoved += (sender, e) => NotifyPopped(e.Element as Page);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent != null)
            {
                hadParent = true;
                return;
            }
            if (!hadParent)
                return;
            hadParent = false;
            // Top of the stack first, as if the pages were popped one by one.
            foreach (var page in Pages.Reverse().ToList())
                NotifyPopped(page);
        }

        private static void NotifyPopped(Page page)
        {
            if (page is ExtendedContentPage extended)
                extended.OnPopped();
            else if (page is IPoppingPage popping)
                popping.DisposePage();
        }
    }
}
