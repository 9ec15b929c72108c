using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Common.Utilities;

namespace Common.Controls
{
    /// <summary>An entry of a SelectItemPage: Name and Detail are shown; ID and Data go back to the caller.</summary>
    public class ListItem
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public string Detail { get; set; }

        public object Data { get; set; }
    }

    /// <summary>
    /// A searchable list of items to pick one from. A tapped item is raised with ItemSelected; going
    /// back raises Cancelled when someone listens (who then closes the page). The page does not
    /// close itself.
    /// </summary>
    public class SelectItemPage : ExtendedContentPage
    {
        readonly List<ListItem> items;
        readonly ListView list;

        public event EventHandler<ListItem> ItemSelected;
        public event EventHandler Cancelled;

        public SelectItemPage(string title, List<ListItem> items)
        {
            Title = title;
            this.items = items ?? new List<ListItem>();
            var search = new SearchBar { Placeholder = L.T("Search") };
            search.TextChanged += (sender, e) => Filter(e.NewTextValue);
            list = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    var cell = new TextCell();
                    cell.SetBinding(TextCell.TextProperty, nameof(ListItem.Name));
                    cell.SetBinding(TextCell.DetailProperty, nameof(ListItem.Detail));
                    return cell;
                }),
                ItemsSource = this.items
            };
            list.ItemSelected += (sender, e) =>
            {
                if (e.SelectedItem == null)
                    return;
                list.SelectedItem = null;
                ItemSelected?.Invoke(this, (ListItem)e.SelectedItem);
            };
            Content = new StackLayout { Spacing = 0, Children = { search, list } };
        }

        void Filter(string text)
        {
            var words = (text ?? "").ToLower().Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            list.ItemsSource = items.Where(i => words.All(w => ((i.Name ?? "") + " " + (i.Detail ?? "")).ToLower().Contains(w))).ToList();
        }

        protected override bool OnBackButtonPressed()
        {
            if (Cancelled == null)
                return base.OnBackButtonPressed();
            Cancelled(this, EventArgs.Empty);
            return true;
        }
    }
}
