/*
 * A popup holding one FormView table, a footer label and a row of close buttons inside a white
 * frame. The table is filled from GetListItems on the popup's first appearance, or whenever
 * SetListItems is called. The built flag stops later appearances from rebuilding it. Closed is
 * raised each time the popup disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Controls.Form;
using Common.Utilities;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Common.Views
{
    /// <summary>
    /// A popup that is one table: the FormSections from GetListItems, built when it first appears,
    /// TableFooterText below and the close buttons under that. Closed is raised when the popup goes.
    /// </summary>
    public abstract class TablePopupPage : PopupPage
    {
        public event EventHandler Closed;

        readonly FormView table;
        readonly Label footer;
        readonly StackLayout buttons;
        bool built;

        protected TablePopupPage()
        {
            table = new FormView { Intent = TableIntent.Menu, HasUnevenRows = true, VerticalOptions = LayoutOptions.FillAndExpand };
            footer = new Label { IsVisible = false, Margin = new Thickness(15, 10), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center };
            buttons = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.End };
            Content = new Frame
            {
                Margin = new Thickness(20, 60),
                Padding = 0,
                BackgroundColor = Color.White,
                Content = new StackLayout { Spacing = 0, Children = { table, footer, buttons } }
            };
            // Builds the table on the first appearance only; after that, only an explicit
            // SetListItems call rebuilds it.
            Appearing += (sender, e) =>
            {
                if (!built)
                    SetListItems();
            };
        }

        public string TableFooterText
        {
            get => footer.Text;
            set
            {
                footer.Text = value;
                // A null or empty text hides the footer, so it takes no space under the table.
                footer.IsVisible = !string.IsNullOrEmpty(value);
            }
        }

        protected abstract List<FormSection> GetListItems();

        /// <summary>
        /// Replaces all of the table's sections with a fresh GetListItems result, so a subclass can
        /// call it again after its data changes.
        /// </summary>
        protected void SetListItems()
        {
            built = true;
            table.Items = GetListItems();
        }

        /// <summary>A button with the (translated) text that closes the popup, at the left or right of the others.</summary>
        protected void AddCloseButton(string text, bool isLeft)
        {
            var button = new Button { Text = L.T(text), BackgroundColor = Color.Transparent };
            button.Clicked += async (sender, e) =>
            {
                // Removes the popup only while it is still on the popup stack, so a click after it
                // has gone does nothing.
                if (PopupNavigation.Instance.PopupStack.Contains(this))
                    await PopupNavigation.Instance.RemovePageAsync(this);
            };
            // Left buttons are inserted at the front of the row, so when several are added, the
            // last left one added ends up leftmost.
            if (isLeft)
                buttons.Children.Insert(0, button);
            else
                buttons.Children.Add(button);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
