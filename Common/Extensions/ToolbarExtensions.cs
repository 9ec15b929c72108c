using System.Windows.Input;
using Common.Utilities;
using Xamarin.Forms;

namespace Common.Extensions
{
    public static class ToolbarExtensions
    {
        /// <summary>How iOS lays out a page's secondary toolbar items ("Horizontal" at the bottom, "Top").</summary>
        public static readonly BindableProperty BottomBarOrientationiOSProperty =
            BindableProperty.CreateAttached("BottomBarOrientationiOS", typeof(string), typeof(ToolbarExtensions), "Horizontal");

        /// <summary>Whether a toolbar item sits at the left of the navigation bar (where a modal page's Cancel goes).</summary>
        public static readonly BindableProperty IsLeftBarButtonProperty =
            BindableProperty.CreateAttached("IsLeftBarButton", typeof(bool), typeof(ToolbarExtensions), false);

        /// <summary>The command run when the page's title in the navigation bar is tapped.</summary>
        public static readonly BindableProperty ToolbarTitleCommandProperty =
            BindableProperty.CreateAttached("ToolbarTitleCommand", typeof(ICommand), typeof(ToolbarExtensions), null);

        public static ICommand GetToolbarTitleCommand(BindableObject page) => (ICommand)page.GetValue(ToolbarTitleCommandProperty);

        public static void SetToolbarTitleCommand(this Page page, ICommand command) => page.SetValue(ToolbarTitleCommandProperty, command);

        public static string GetBottomBarOrientationiOS(BindableObject page) => (string)page.GetValue(BottomBarOrientationiOSProperty);

        public static void SetBottomBarOrientationiOS(BindableObject page, string value) => page.SetValue(BottomBarOrientationiOSProperty, value);

        public static bool GetIsLeftBarButton(BindableObject item) => (bool)item.GetValue(IsLeftBarButtonProperty);

        public static void SetIsLeftBarButton(this ToolbarItem item, bool isLeft = true) => item.SetValue(IsLeftBarButtonProperty, isLeft);

        /// <summary>A "Close" toolbar item that runs the command.</summary>
        public static ToolbarItem CreateCloseButton(this Command command, bool isLeft)
        {
            var item = new ToolbarItem { Text = L.T("Close"), Command = command };
            item.SetIsLeftBarButton(isLeft);
            return item;
        }
    }
}
