using System.Collections.Generic;
using Common.Controls;
using Common.Controls.Form;
using Common.Extensions;
using Common.Utilities;
using Xamarin.Forms;

namespace Common.Views
{
    /// <summary>
    /// A page that is one table: the FormSections from GetListItems, built when the page first
    /// appears and again on SetListItems, with TableFooterText below it.
    /// </summary>
    public abstract class TablePage : ExtendedContentPage
    {
        bool built;

        /// <summary>The page's layout (a long press on it runs its LongPressedCommand).</summary>
        protected MR.Gestures.StackLayout MainStackLayout { get; }

        protected FormView Table { get; }

        readonly Label footer;

        protected TablePage()
        {
            Table = new FormView { Intent = TableIntent.Menu, HasUnevenRows = true, VerticalOptions = LayoutOptions.FillAndExpand };
            footer = new Label { IsVisible = false, Margin = new Thickness(15, 10), FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center };
            MainStackLayout = new MR.Gestures.StackLayout { Spacing = 0, Children = { Table, footer } };
            Content = MainStackLayout;
            // The title is the view model's, as the other pages bind it.
            this.SetBinding(TitleProperty, nameof(ViewModels.ViewModelBase.PageTitle));
            // Subclasses override OnAppearing without calling the base, so the first build hangs on
            // the Appearing event instead.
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
                footer.IsVisible = !string.IsNullOrEmpty(value);
            }
        }

        protected abstract List<FormSection> GetListItems();

        /// <summary>Rebuilds the table from GetListItems.</summary>
        protected void SetListItems()
        {
            built = true;
            Table.Items = GetListItems();
        }

        /// <summary>A toolbar item with the (translated) text that closes the modally shown page.</summary>
        protected void AddCloseButton(string text, bool isLeft)
        {
            var item = new ToolbarItem(L.T(text), null, () => Navigation.PopModalAsyncFixed());
            item.SetIsLeftBarButton(isLeft);
            ToolbarItems.Add(item);
        }
    }
}
