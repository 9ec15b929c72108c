/*
 * Reuses LocationPage and its LocationViewModel but reroutes their outcomes. The view model's
 * SelectBuildingClicked now goes to BuildingPicked. Unless the page is read-only, the toolbar is
 * replaced and a bottom button bound to SelectLocationCommand is added. Choices from the map and
 * from a pushed SelectLocationFromListPage both end in Finish, which stores the building's
 * MasterID as the last used one in the user config before it raises SelectionFinishedHandler.
 */
using System;
using Calbedex.Shared.Geometry2D;
using Common.Utilities;
using FM.Common.Caching;
using FM.Common.Models;
using FM.Common.ViewModels;
using Xamarin.Forms;

namespace FM.Common.Views
{
    /// <summary>
    /// The location map as a picker: the building button, the "select location" button and the
    /// building list hand the choice to SelectionFinishedHandler instead of opening the building.
    /// </summary>
    public class SelectLocationPage : LocationPage
    {
        readonly LocationViewModel viewModel;
        readonly SelectLocationPageSettings settings;

        public SelectLocationPage(SelectLocationPageSettings settings, int selectedId = 0, Double2? position = null, bool modal = false, bool isReadOnly = false)
            : base(settings, selectedId, position, modal, isReadOnly)
        {
            this.settings = settings;
            // The base constructor has already set the binding context; the cast assumes it is a
            // LocationViewModel.
            viewModel = (LocationViewModel)BindingContext;
            // The base page's handler is removed before the picker's is added, so a building tap
            // runs only BuildingPicked.
            viewModel.SelectBuildingClicked -= SelectBuildingClicked;
            viewModel.SelectBuildingClicked += BuildingPicked;
            // Read-only mode keeps the rerouted building tap but skips the toolbar and the select
            // button.
            if (isReadOnly)
                return;
            // The page's own list button opens the building page; the picker's hands the building back.
            ToolbarItems.Clear();
            // The list button is offered only when buildings are being chosen.
            if (settings.Type == SelectLocationType.Buildings)
                ToolbarItems.Add(new ToolbarItem(L.T("View as list"), "List.png", ListPicked));
            // A full-width button pinned to the bottom centre of the base page's AbsoluteLayout:
            // proportional X 0.5, Y 1 and width 1, with automatic height.
            var select = new Button
            {
                BackgroundColor = CalbedexUtil.CalbedexGreenColor,
                TextColor = Color.White,
                Command = viewModel.SelectLocationCommand
            };
            // The text and the visibility follow the view model, so the button shows only once a
            // position has been selected.
            select.SetBinding(Button.TextProperty, nameof(LocationViewModel.LocationSelection));
            select.SetBinding(IsVisibleProperty, nameof(LocationViewModel.HasSelectedPosition));
            ((AbsoluteLayout)Content).Children.Add(select, new Rectangle(0.5, 1, 1, AbsoluteLayout.AutoSize),
                AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
        }

        void BuildingPicked(object sender, EventArgs e)
        {
            Finish(new SelectedLocation { SelectedBuilding = viewModel.SelectedBuilding });
        }

        async void ListPicked()
        {
            var page = new SelectLocationFromListPage(settings.Type, settings.LocationContext);
            page.LocationSelected += (s, location) =>
            {
                // The list page is popped first, then its choice goes through the same Finish as a
                // choice made on the map.
                Navigation.PopAsync();
                Finish(location);
            };
            await Navigation.PushAsync(page);
        }

        void Finish(SelectedLocation location)
        {
            // A building is remembered only when one was chosen and a user cache exists; any other
            // selection goes straight to the handler.
            if (location.SelectedBuilding != null && UserCache.Instance != null)
            {
                UserCache.Instance.Config.LastUsedBuildingMasterID = location.SelectedBuilding.MasterID;
                UserCache.Instance.Config.Save();
            }
            SelectionFinishedHandler?.Invoke(this, location);
        }
    }
}
