/*
 * Builds a red banner that appears only while it sits on a page, is enabled, and the device
 * reports no connection. OnParentSet subscribes to connectivity changes when the bar is attached
 * and unsubscribes when it is detached, and the subscribed field records which state holds. Each
 * connectivity change, each IsEnabled change and each parent change recomputes the banner through
 * Update.
 */
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Xamarin.Forms;
using Common.Utilities;

namespace Common.Controls
{
    /// <summary>
    /// A bar at the top of a page that says when the device is offline. It follows the
    /// connectivity while it is on a page, and a disabled bar shows nothing.
    /// </summary>
    public class PageStatusBar : ContentView
    {
        readonly Label label = new Label
        {
            Text = L.T("No internet connection"),
            TextColor = Color.White,
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.Center
        };
        /// <summary>
        /// True exactly while the handler is registered; Update also uses it, so a detached bar
        /// stays hidden.
        /// </summary>
        bool subscribed;

        public PageStatusBar()
        {
            BackgroundColor = Color.FromHex("#E57373");
            Padding = new Thickness(5, 2);
            Content = label;
            // The bar starts hidden, because it is not yet subscribed.
            Update();
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // When the bar moves from one parent to another, neither branch runs, so the handler
            // is never registered twice.
            if (Parent != null && !subscribed)
                CrossConnectivity.Current.ConnectivityChanged += ConnectivityChanged;
            else if (Parent == null && subscribed)
                CrossConnectivity.Current.ConnectivityChanged -= ConnectivityChanged;
            subscribed = Parent != null;
            Update();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == IsEnabledProperty.PropertyName)
                Update();
        }

        void ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // The event may arrive off the UI thread, so Update is posted to the main thread.
            Device.BeginInvokeOnMainThread(Update);
        }

        void Update()
        {
            var offline = IsEnabled && subscribed && !CrossConnectivity.Current.IsConnected;
            label.IsVisible = offline;
            // A height of -1 lets the layout size the bar naturally, and 0 collapses it; Opacity 0
            // hides it completely.
            HeightRequest = offline ? -1 : 0;
            Opacity = offline ? 1 : 0;
        }
    }
}
