/*
 * Builds a modal popup page in code with a title, an instruction text and Cancel and Continue
 * buttons, then pushes it onto the popup navigation stack. Each button awaits the popup's removal
 * before running its callback. A callback that opens another page therefore starts with the popup
 * already gone.
 */
using System;
using Common.Utilities;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace FMApp.Common.Views
{
    /// <summary>
    /// Explains augmented reality before it starts: Continue runs onContinue, Cancel runs onCancel;
    /// either closes the popup first.
    /// </summary>
    public static class TwinBIMInfoPopup
    {
        public static void Show(Action onContinue, Action onCancel)
        {
            // Background taps are ignored, so a stray tap cannot close the popup without running a
            // callback.
            var popup = new PopupPage { CloseWhenBackgroundIsClicked = false };
            var proceed = new Button { Text = L.T("Continue"), BackgroundColor = CalbedexUtil.CalbedexGreenColor, TextColor = Color.White };
            var cancel = new Button { Text = L.T("Cancel"), BackgroundColor = Color.Transparent };
            proceed.Clicked += async (s, e) =>
            {
                await PopupNavigation.Instance.RemovePageAsync(popup);
                // A null callback is allowed; the button then only closes the popup.
                onContinue?.Invoke();
            };
            cancel.Clicked += async (s, e) =>
            {
                await PopupNavigation.Instance.RemovePageAsync(popup);
                onCancel?.Invoke();
            };
            popup.Content = new Frame
            {
                Margin = new Thickness(30, 0),
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.White,
                Content = new StackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        new Label { Text = L.T("Augmented reality"), FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center },
                        new Label { Text = L.T("Point the camera at the floor and walk slowly. Align the model with two points you can see, then registrations and BIM elements appear where they are.") },
                        new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.End, Children = { cancel, proceed } }
                    }
                }
            };
            // The push is posted to the main thread and not awaited, so Show returns before the
            // popup appears and may be called from any thread.
            Device.BeginInvokeOnMainThread(() => PopupNavigation.Instance.PushAsync(popup));
        }
    }
}
