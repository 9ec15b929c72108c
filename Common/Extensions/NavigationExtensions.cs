/*
 * Wraps Xamarin.Forms and Rg.Plugins.Popup navigation calls with checks. Each wrapper first looks
 * at the stack it would change and returns an already completed task instead of acting when the
 * call would be a repeat or have nothing to do. Pushes compare pages by instance, so a second
 * instance of the same page type is still pushed. Popup calls work on the plugin's single shared
 * popup stack, not on the given INavigation.
 */
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Common.Extensions
{
    /// <summary>
    /// Navigation that tolerates the double taps and late callbacks of a real device: a page already
    /// on its stack is not pushed again, and a pop with nothing to pop does nothing.
    /// </summary>
    public static class NavigationExtensions
    {
        public static Task PushAsyncFixed(this INavigation navigation, Page page, bool animated = true)
        {
            // Skips the push only when this same page instance is already on the stack.
            return navigation.NavigationStack.Contains(page) ? Task.CompletedTask : navigation.PushAsync(page, animated);
        }

        public static Task PushModalAsyncFixed(this INavigation navigation, Page page, bool animated = true)
        {
            return navigation.ModalStack.Contains(page) ? Task.CompletedTask : navigation.PushModalAsync(page, animated);
        }

        public static Task PopAsyncFixed(this INavigation navigation, bool animated = true)
        {
            // Needs more than one page on the stack, so the root page is never popped.
            return navigation.NavigationStack.Count > 1 ? navigation.PopAsync(animated) : Task.CompletedTask;
        }

        public static Task PopModalAsyncFixed(this INavigation navigation, bool animated = true)
        {
            // Pops only when a modal page is open.
            return navigation.ModalStack.Count > 0 ? navigation.PopModalAsync(animated) : Task.CompletedTask;
        }

        public static Task PushPopupAsyncFixed(this INavigation navigation, PopupPage page, bool animated = true)
        {
            // Checks and pushes on PopupNavigation.Instance, shared by the whole app.
            return PopupNavigation.Instance.PopupStack.Contains(page) ? Task.CompletedTask : PopupNavigation.Instance.PushAsync(page, animated);
        }

        public static Task PopPopupAsyncFixed(this INavigation navigation, bool animated = true)
        {
            return PopupNavigation.Instance.PopupStack.Count > 0 ? PopupNavigation.Instance.PopAsync(animated) : Task.CompletedTask;
        }

        public static Task PopAllPopupAsyncFixed(this INavigation navigation, bool animated = true)
        {
            // Skips the call when no popup is open.
            return PopupNavigation.Instance.PopupStack.Count > 0 ? PopupNavigation.Instance.PopAllAsync(animated) : Task.CompletedTask;
        }
    }
}
