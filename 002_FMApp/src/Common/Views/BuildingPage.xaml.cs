/*
 * A building detail page that binds a BuildingPageViewModel and turns its click events into
 * navigation to assets, contacts, building reports and filtered work order lists. Each handler
 * reads ViewModel.SelectedBuilding, builds the target page and pushes it. Tapping a floor looks up
 * its first drawing, fetches and caches it through the web service if needed, and opens a drawing
 * view only when PDF mapping is complete.
 */
namespace FMApp.Common.Views;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FM.Common.Caching;
using global::Common.Extensions;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class BuildingPage : ContentPage
{
    /// <summary>
    /// Created once in the constructor; every handler reads the selected building and cached lists
    /// from it.
    /// </summary>
    global::Common.Views.BuildingPageViewModel ViewModel;
    public BuildingPage(FM.Common.Caching.Building building)
    {
        InitializeComponent();
        ViewModel = new global::Common.Views.BuildingPageViewModel(building);
        // The view model raises these events and the page handles the navigation; the ticket event
        // opens a work order list through TicketsClicked.
        ViewModel.OnContactsClicked += ContactsClicked;
        ViewModel.OnEditBuildingClicked += EditBuildingClicked;
        ViewModel.OnWorkOrderTeamInboxClicked += WorkOrderTeamInboxClicked;
        ViewModel.OnOverdueClicked += WorkOrderOverdueClicked;
        ViewModel.OnTicketTeamInboxClicked += TicketsClicked;
        ViewModel.OnAssetClicked += AssetsClicked;

        // The toolbar is cleared only when both contact lists are null or both are empty.
        if((building.RelatedContactPersonMasterIDs is null && building.RelatedSuppliersContactPersonMasterIDs is null) ||
           (building.RelatedContactPersonMasterIDs?.Count == 0 && building.RelatedSuppliersContactPersonMasterIDs?.Count == 0))
        {
            ToolbarItems.Clear();
        }

        NavigationPage.SetBackButtonTitle(this, global::Common.Utilities.Language.Translate("Back"));
        // The binding context is set last, after the handlers are attached and the toolbar is
        // trimmed.
        BindingContext = ViewModel;
    }

    private async void AssetsClicked(object sender, EventArgs e)
    {
        var assetListPage = new Assets.Views.AssetListPage(new FM.Service.AssetFilter { BuildingMasterId = ViewModel.SelectedBuilding.MasterID }, 0, global::Common.Utilities.L.T("Assets for building"));
        // The building ID is passed in the filter and is also set on the page property.
        assetListPage.BuildingMasterID = ViewModel.SelectedBuilding.MasterID;

        await Navigation.PushAsyncFixed(assetListPage);
    }
    private async void TicketsClicked(object sender, EventArgs e)
    {
        var filter = new FMApp.Common.Models.Filter()
        {
            Building = ViewModel.SelectedBuilding
        };

        // External users get no navigation here; the filter built above goes unused for them.
        if (UserCache.Instance.Settings.IsExternal)
            return;
        else
        {
            // First throws InvalidOperationException if the cached folders contain no folder with
            // this ID.
            var page = new FMApp.PreventiveMaintenance.Views.WorkOrderListPage(UserCache.Instance.WorkOrderFolderCache.Folders.First(f => f.FolderID == 519), filter);
            page.Building = ViewModel.SelectedBuilding;
            await Navigation.PushAsyncFixed(page);
        }
    }
    private async void WorkOrderTeamInboxClicked(object sender, EventArgs e)
    {
        var filter = new FMApp.Common.Models.Filter()
        {
            Building = ViewModel.SelectedBuilding
        };

        FM.Service.WorkOrderFolder folder;
        // External users open folder 512 from both this handler and the overdue one; other users
        // open 538 here and 536 for overdue.
        if (UserCache.Instance.Settings.IsExternal)
            folder = UserCache.Instance.WorkOrderFolderCache.Folders.First(f => f.FolderID == 512);
        else
            folder = UserCache.Instance.WorkOrderFolderCache.Folders.First(f => f.FolderID == 538);

        var page = new FMApp.PreventiveMaintenance.Views.WorkOrderListPage(folder, filter);
        page.Building = ViewModel.SelectedBuilding;
        await Navigation.PushAsyncFixed(page);
    }

    private async void WorkOrderOverdueClicked(object sender, EventArgs e)
    {
        var filter = new FMApp.Common.Models.Filter()
        {
            Building = ViewModel.SelectedBuilding
        };

        FM.Service.WorkOrderFolder folder;
        if (UserCache.Instance.Settings.IsExternal)
            folder = UserCache.Instance.WorkOrderFolderCache.Folders.First(f => f.FolderID == 512);
        else
            folder = UserCache.Instance.WorkOrderFolderCache.Folders.First(f => f.FolderID == 536);

        var page = new FMApp.PreventiveMaintenance.Views.WorkOrderListPage(folder, filter);
        page.Building = ViewModel.SelectedBuilding;
        await Navigation.PushAsyncFixed(page);
    }

    private async void EditBuildingClicked(object sender, EventArgs e)
    {
        // The page is looked up by master ID and given an empty title.
        var page = new FMApp.Buildings.Views.BuildingReportPage(masterId: ViewModel.SelectedBuilding.MasterID, title: "");
        await Navigation.PushAsyncFixed(page);
    }

    private async void ContactsClicked(object sender, EventArgs e)
    {
        var contactsPage = new BuildingContactPage(ViewModel.SelectedBuilding, ViewModel.ContactPersons, ViewModel.Suppliers);
        await Navigation.PushAsyncFixed(contactsPage);
    }

    /// <summary>
    /// Holds the floor from the most recent tap, so it stays set across the awaits below.
    /// </summary>
    private FM.Service.FloorInfo tappedFloorInfo;

    private async void OnDrawingSelected(object sender, ItemTappedEventArgs itemTappedEventArgs)
    {
        tappedFloorInfo = itemTappedEventArgs.Item as FM.Service.FloorInfo;
        var drawingMasterID = tappedFloorInfo.DrawingMasterIds.FirstOrDefault();
        // Drawings are cached in ViewModel.DrawingInfos, so a drawing is fetched only on the first
        // tap of its floor.
        var drawing = ViewModel.DrawingInfos.FirstOrDefault(d => d.DrawingMasterID == drawingMasterID);
        if (drawing == null)
        {
            var loadDrawingViewModel = new LoadDrawingViewModel();
            // An activity popup stays up during the service call and is popped once the result is
            // cached.
            await Navigation.PushPopupAsyncFixed(new global::Common.Views.ActivityPopupPage(loadDrawingViewModel));
            drawing = await FM.Service.WS.S.GetDrawingInfoAsync(drawingMasterID);
            ViewModel.DrawingInfos.Add(drawing);
            await Navigation.PopPopupAsyncFixed();
        }

        // Any other status shows an alert and opens no page.
        if (drawing.Status == FM.Service.DrawingStatusEnum.PDFMappingComplete)
        {
            var page = new DrawingPage(FMApp.DependencyServices.BimSelection.From(ViewModel.SelectedBuilding, tappedFloorInfo, drawing), FMApp.Common.ViewModels.Mode.ViewRegistrations);
            await Navigation.PushAsyncFixed(page);
        }
        else
            await DisplayAlert(global::Common.Utilities.L.T("Drawing material is not available"), "", global::Common.Utilities.L.T("OK"));

        // Clearing SelectedItem removes the highlight so the same row can be tapped again; the
        // full list is used when PM access is on and it exists, otherwise the short list.
        if (ViewModel.HasPMAccess && DrawingListFull != null)
            DrawingListFull.SelectedItem = null;
        else
        if (DrawingList != null)
            DrawingList.SelectedItem = null;
    }
}
