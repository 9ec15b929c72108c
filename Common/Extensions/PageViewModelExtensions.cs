using System;
using Common.ViewModels;
using FM.Common.Caching;
using Xamarin.Forms;

namespace Common.Extensions
{
    /// <summary>
    /// Ties a view model to the page that shows it: once the page has left the application for good
    /// (popped from its navigation or modal stack), the view model is disposed and lets go of the
    /// shared caches it listens to.
    /// </summary>
    public static class PageViewModelExtensions
    {
        public static void SetViewModel(this Page page, ViewModelBase viewModel)
        {
            // The page shows the view model: DrawingPage binds its XAML through this call alone.
            page.BindingContext = viewModel;
            var shown = false;
            EventHandler loggingOut = null;
            void Dispose()
            {
                shown = false;
                UserCache.LoggingOut -= loggingOut;
                viewModel.DisposeViewModel();
            }
            // A logout drops the user's caches before the page leaves: the view model lets go of them first.
            loggingOut = (sender, args) => Dispose();
            page.Appearing += (sender, args) =>
            {
                shown = IsInApplication(page);
                UserCache.LoggingOut -= loggingOut;
                if (shown)
                    UserCache.LoggingOut += loggingOut;
            };
            page.Disappearing += (sender, args) => Device.BeginInvokeOnMainThread(() =>
            {
                if (shown && !IsInApplication(page))
                    Dispose();
            });
        }

        static bool IsInApplication(Element element)
        {
            while (element.Parent != null)
                element = element.Parent;
            return element is Application;
        }
    }
}
