// Stand-in for Rg.Plugins.Popup's PopupPage: a ContentPage shown on top of the current page while it is
// on PopupNavigation.Instance.PopupStack. The text screen taps the dimmed background through
// SendBackgroundClick and the back key through SendBackButtonPressed (false = pop the popup).
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty AnimationProperty =
            BindableProperty.Create(nameof(Animation), typeof(ScaleAnimation), typeof(PopupPage));

        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
            BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        /// <summary>Raised when the area outside the popup's content is tapped.</summary>
        public event EventHandler BackgroundClicked;

        public ScaleAnimation Animation
        {
            get { return (ScaleAnimation)GetValue(AnimationProperty); }
            set { SetValue(AnimationProperty, value); }
        }

        public bool CloseWhenBackgroundIsClicked
        {
            get { return (bool)GetValue(CloseWhenBackgroundIsClickedProperty); }
            set { SetValue(CloseWhenBackgroundIsClickedProperty, value); }
        }

        /// <summary>Whether a background tap closes the popup; by default CloseWhenBackgroundIsClicked.</summary>
        protected virtual bool OnBackgroundClicked()
        {
            return CloseWhenBackgroundIsClicked;
        }

        /// <summary>
        /// A popup handles the back key itself: false lets the host pop it, true keeps it open.
        /// (Page's own default would pop a modal page instead.)
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return false;
        }

        /// <summary>The platform's answer to a tap on the background: the event, then the close when allowed.</summary>
        public async Task SendBackgroundClick()
        {
            BackgroundClicked?.Invoke(this, EventArgs.Empty);
            if (OnBackgroundClicked())
                await PopupNavigation.Instance.RemovePageAsync(this);
        }
    }
}
