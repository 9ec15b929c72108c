/*
 * Builds an overlay that shows a page's status: a busy spinner, a title and detail text, and a
 * button. Every bindable property except ButtonCommand calls Update when it changes. Update
 * recomputes all visibility from the current values, so the order in which properties are set does
 * not matter. When neither the spinner nor the text is on, the overlay becomes fully transparent
 * and InputTransparent, so it neither shows nor blocks the page below. ButtonCommand is passed
 * straight to the inner button.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Common.Utilities;

namespace Common.Controls
{
    /// <summary>
    /// A page's status shown over its content: a busy indicator, a title and detail (ShowText)
    /// and an optional button (e.g. "Try again"). With nothing to show it is transparent and lets
    /// taps through to the page below.
    /// </summary>
    public class PageStatusIndicator : ContentView
    {
        /// <summary>
        /// Shown only while ShowText is on and the title is not empty.
        /// </summary>
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(PageStatusIndicator), null,
            propertyChanged: (b, o, n) => ((PageStatusIndicator)b).Update());

        /// <summary>
        /// Shown only while ShowText is on and the detail is not empty.
        /// </summary>
        public static readonly BindableProperty DetailProperty = BindableProperty.Create(nameof(Detail), typeof(string), typeof(PageStatusIndicator), null,
            propertyChanged: (b, o, n) => ((PageStatusIndicator)b).Update());

        /// <summary>
        /// Gates the title, the detail and the button; on its own it already makes the overlay
        /// visible and lets it take taps.
        /// </summary>
        public static readonly BindableProperty ShowTextProperty = BindableProperty.Create(nameof(ShowText), typeof(bool), typeof(PageStatusIndicator), false,
            propertyChanged: (b, o, n) => ((PageStatusIndicator)b).Update());

        /// <summary>
        /// While on, the spinner runs and the button is hidden.
        /// </summary>
        public static readonly BindableProperty ShowActivityIndicatorProperty = BindableProperty.Create(nameof(ShowActivityIndicator), typeof(bool), typeof(PageStatusIndicator), false,
            propertyChanged: (b, o, n) => ((PageStatusIndicator)b).Update());

        /// <summary>
        /// Null falls back to the translated "Update"; an empty string is kept as it is.
        /// </summary>
        public static readonly BindableProperty ButtonTitleProperty = BindableProperty.Create(nameof(ButtonTitle), typeof(string), typeof(PageStatusIndicator), null,
            propertyChanged: (b, o, n) => ((PageStatusIndicator)b).Update());

        /// <summary>
        /// Takes effect only when ShowText is on and the spinner is off.
        /// </summary>
        public static readonly BindableProperty ButtonVisibleProperty = BindableProperty.Create(nameof(ButtonVisible), typeof(bool), typeof(PageStatusIndicator), false,
            propertyChanged: (b, o, n) => ((PageStatusIndicator)b).Update());

        /// <summary>
        /// Goes straight to the inner button and needs no Update.
        /// </summary>
        public static readonly BindableProperty ButtonCommandProperty = BindableProperty.Create(nameof(ButtonCommand), typeof(ICommand), typeof(PageStatusIndicator), null,
            propertyChanged: (b, o, n) => ((PageStatusIndicator)b).button.Command = (ICommand)n);

        readonly ActivityIndicator activity = new ActivityIndicator { HorizontalOptions = LayoutOptions.Center };
        readonly Label titleLabel = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center };
        readonly Label detailLabel = new Label { FontSize = 14, TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center };
        readonly Button button = new Button { HorizontalOptions = LayoutOptions.Center };
        readonly StackLayout stack;

        public PageStatusIndicator()
        {
            stack = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(20),
                Children = { activity, titleLabel, detailLabel, button }
            };
            Content = stack;
            // Applies the defaults at once, so a new indicator starts invisible and lets taps
            // through.
            Update();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Detail
        {
            get => (string)GetValue(DetailProperty);
            set => SetValue(DetailProperty, value);
        }

        public bool ShowText
        {
            get => (bool)GetValue(ShowTextProperty);
            set => SetValue(ShowTextProperty, value);
        }

        public bool ShowActivityIndicator
        {
            get => (bool)GetValue(ShowActivityIndicatorProperty);
            set => SetValue(ShowActivityIndicatorProperty, value);
        }

        public string ButtonTitle
        {
            get => (string)GetValue(ButtonTitleProperty);
            set => SetValue(ButtonTitleProperty, value);
        }

        public bool ButtonVisible
        {
            get => (bool)GetValue(ButtonVisibleProperty);
            set => SetValue(ButtonVisibleProperty, value);
        }

        public ICommand ButtonCommand
        {
            get => (ICommand)GetValue(ButtonCommandProperty);
            set => SetValue(ButtonCommandProperty, value);
        }

        void Update()
        {
            // The spinner runs only while it is visible, so it never animates when hidden.
            activity.IsRunning = activity.IsVisible = ShowActivityIndicator;
            titleLabel.Text = Title;
            titleLabel.IsVisible = ShowText && !string.IsNullOrEmpty(Title);
            detailLabel.Text = Detail;
            detailLabel.IsVisible = ShowText && !string.IsNullOrEmpty(Detail);
            // The button belongs to the status text (e.g. "No data" + "Update").
            button.Text = ButtonTitle ?? L.T("Update");
            // E.g. with ShowText, ButtonVisible and ShowActivityIndicator all true, the button
            // stays hidden until loading stops.
            button.IsVisible = ShowText && ButtonVisible && !ShowActivityIndicator;
            // ShowText on with an empty title and detail still counts as showing, so the overlay
            // is opaque and takes taps.
            var showing = ShowActivityIndicator || ShowText;
            stack.IsVisible = showing;
            Opacity = showing ? 1 : 0;
            InputTransparent = !showing;
        }
    }
}
