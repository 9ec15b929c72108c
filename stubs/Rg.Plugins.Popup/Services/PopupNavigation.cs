// Stand-in for Rg.Plugins.Popup's PopupNavigation: one stack of popup pages for the app. A push shows the
// page on top (the text screen draws PopupStack's last page over the current page) and raises its
// Appearing; a pop or remove raises its Disappearing, as the platform does when the popup window opens
// and closes. Popping an empty stack or pushing a page twice fails, as the package does.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupStackNavigation();

        class PopupStackNavigation : IPopupNavigation
        {
            readonly List<PopupPage> stack = new List<PopupPage>();

            public IReadOnlyList<PopupPage> PopupStack
            {
                get { lock (stack) return stack.ToArray(); }
            }

            public Task PushAsync(PopupPage page, bool animate = true)
            {
                lock (stack)
                {
                    if (stack.Contains(page))
                        throw new InvalidOperationException("The page has been pushed already. Pop or remove the page before to push it again");
                    stack.Add(page);
                }
                // The popup window belongs to the main page's window, so styles and resources resolve
                // through the app as they do for the page below.
                page.Parent = Application.Current?.MainPage;
                page.SendAppearing();
                return Task.CompletedTask;
            }

            public Task PopAsync(bool animate = true)
            {
                PopupPage top;
                lock (stack)
                {
                    if (stack.Count == 0)
                        throw new IndexOutOfRangeException("No Page in PopupStack");
                    top = stack[stack.Count - 1];
                }
                return RemovePageAsync(top, animate);
            }

            public Task PopAllAsync(bool animate = true)
            {
                PopupPage[] pages;
                lock (stack)
                {
                    if (stack.Count == 0)
                        throw new IndexOutOfRangeException("No Page in PopupStack");
                    pages = stack.ToArray();
                    stack.Clear();
                }
                for (int i = pages.Length - 1; i >= 0; i--)
                    Close(pages[i]);
                return Task.CompletedTask;
            }

            public Task RemovePageAsync(PopupPage page, bool animate = true)
            {
                lock (stack)
                {
                    if (!stack.Remove(page))
                        throw new InvalidOperationException("The page has not been pushed yet or has been removed already");
                }
                Close(page);
                return Task.CompletedTask;
            }

            static void Close(PopupPage page)
            {
                page.SendDisappearing();
                page.Parent = null;
            }
        }
    }
}
