/*
 * Builds a list page in code, with no XAML: a search bar, a list of buildings, and a status
 * indicator for when there is nothing to show. BuildingListViewModel loads every cached building
 * once, ordered by distance from the saved position and then by name, and the search bar filters
 * that list through IncludeItem. The page binds to the view model's SearchedItems, ShowData and
 * ShowNoData and reports a tapped building through LocationSelected, wrapped in a
 * SelectedLocation.
 */
using System;
using System.Linq;
using Common.Controls;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;
using FM.Common.Models;
using Xamarin.Forms;

namespace FM.Common.Views
{
    /// <summary>The user's buildings as a searchable list, nearest first; a tap picks one.</summary>
    public class SelectLocationFromListPage : ContentPage
    {
        public event EventHandler<SelectedLocation> LocationSelected;

        public SelectLocationFromListPage(SelectLocationType type, LocationContext locationContext)
        {
            var viewModel = new BuildingListViewModel(locationContext);
            BindingContext = viewModel;
            this.SetBinding(TitleProperty, nameof(ViewModelBase.PageTitle));
            var search = new SearchBar { Placeholder = L.T("Search") };
            // Every text change reruns the search with the whole new text.
            search.TextChanged += (s, e) => viewModel.PerformSearch(e.NewTextValue);
            var list = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    var cell = new TextCell();
                    cell.SetBinding(TextCell.TextProperty, nameof(Building.NameAndAlternativeName));
                    cell.SetBinding(TextCell.DetailProperty, nameof(Building.Address));
                    return cell;
                })
            };
            list.SetBinding(ListView.ItemsSourceProperty, nameof(viewModel.SearchedItems));
            // The list's visibility follows ShowData, and the status indicator below follows
            // ShowNoData.
            list.SetBinding(IsVisibleProperty, nameof(ViewModelBase.ShowData));
            // The tapped item is cast straight to Building because the list shows the view model's
            // building collection.
            list.ItemTapped += (s, e) => LocationSelected?.Invoke(this, new SelectedLocation { SelectedBuilding = (Building)e.Item });
            var status = new PageStatusIndicator { ShowText = true };
            status.SetBinding(IsVisibleProperty, nameof(ViewModelBase.ShowNoData));
            status.SetBinding(PageStatusIndicator.TitleProperty, nameof(ViewModelBase.NoDataText));
            Content = new StackLayout { Spacing = 0, Children = { search, list, status } };
        }
    }

    public class BuildingListViewModel : ViewModelSearchable<Building>
    {
        public BuildingListViewModel(LocationContext locationContext)
        {
            PageTitle = L.T("Buildings");
            var position = LocationHelper.SavedPosition;
            // The order is fixed once, here: buildings at distances 200 and 50 come out as the 50
            // one first, and equal distances fall back to name order.
            SetCollectionFromList(BuildingCache.Instance.GetBuildingDictionary().Values
                .OrderBy(b => BuildingCache.Instance.GetDistance(position, b.Center)).ThenBy(b => b.Name));
            // NoData comes from the full list before any search runs; SetStatusChanged is called
            // only after the title, the flag and the text are all set.
            NoData = !Items.Any();
            NoDataText = L.T("No buildings");
            SetStatusChanged();
        }

        protected override bool IncludeItem(string searchString, Building item)
        {
            // A building stays when ContainsWords finds the search words in its name line or its
            // address.
            return searchString.ContainsWords(item.NameAndAlternativeName, item.Address);
        }
    }
}
