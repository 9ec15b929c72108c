using System.Collections.Generic;
using System.Linq;
using Common.Utilities;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// A popup sheet at the bottom of the screen listing actions, primary ones first. Choosing
    /// an action closes the sheet before its command runs; a tap beside the sheet closes it.
    /// </summary>
    public class BottomSheet : PopupPage
    {
        bool closed;

        public BottomSheet(List<BottomSheetButton> buttons)
        {
            var sheet = new StackLayout { BackgroundColor = Color.White, VerticalOptions = LayoutOptions.EndAndExpand, Spacing = 0, Padding = new Thickness(0, 10) };
            foreach (var button in buttons.Where(b => !b.IsSecondary).Concat(buttons.Where(b => b.IsSecondary)))
            {
                button.Clicked += (sender, e) => Close();
                sheet.Children.Add(button);
            }
            Content = sheet;
        }

        protected override void OnDisappearing()
        {
            closed = true;
            base.OnDisappearing();
        }

        void Close()
        {
            if (closed)
                return;
            closed = true;
            PopupNavigation.Instance.RemovePageAsync(this);
        }
    }
}
