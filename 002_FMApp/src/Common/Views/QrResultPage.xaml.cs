/*
 * Shows what a scanned code points to and offers actions on it, driven by a QrResultViewModel. The
 * view model reports available actions, an action to run at once, and errors through events. The
 * page posts each of these to the main thread, rebuilds one button per action, and runs an action
 * by pushing the matching page. Errors split on whether a server answer came: without one the page
 * stays with a status text; with one but no object, an alert is shown and the page closes.
 */
using System;
using System.Collections.Generic;
using Common.Controls;
using Common.Extensions;
using Common.Utilities;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.Assets.Views;
using FMApp.Common.ViewModels;
using FMApp.PreventiveMaintenance.ViewModels;
using FMApp.PreventiveMaintenance.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.Common.Views
{
    /// <summary>
    /// A scanned object that is not an asset: its description and one button per action the user
    /// may take on it (open it as an asset, register a helpdesk case, create a work order).
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QrResultPage : ContentPage
    {
        public QrResultViewModel ViewModel;

        public QrResultPage(HelpdeskObjectInfo objectInfo)
        {
            ViewModel = new QrResultViewModel(objectInfo);
            BindingContext = ViewModel;
            this.SetViewModel(ViewModel);
            ViewModel.ActionsUpdated += ViewModel_ActionsUpdated;
            ViewModel.ExecuteAction += ViewModel_ExecuteAction;
            ViewModel.OnError += ViewModel_OnError;
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, L.T("Back"));
            // Initialize raises the first list at once, so the handlers and the view exist first.
            ViewModel.Initialize();
        }

        void ViewModel_ActionsUpdated(object sender, List<QrActionEnum> actions)
        {
            // Work on the views is posted to the main thread, so the event may be raised from any
            // thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                // The buttons are rebuilt from scratch on every update, so stale actions never
                // remain. An empty list leaves no buttons and shows NoActionsLabel.
                ActionsView.Children.Clear();
                foreach (var action in actions)
                {
                    var button = new Button { Text = ViewModel.ActionToString(action) };
                    // The foreach variable is a fresh copy on each pass, so each button runs its
                    // own action.
                    button.Clicked += (s, e) => Execute(action);
                    ActionsView.Children.Add(button);
                }
                NoActionsLabel.IsVisible = actions.Count == 0;
            });
        }

        void ViewModel_ExecuteAction(object sender, QrActionEnum action)
        {
            // Runs the requested action exactly as a button tap would, but posted to the main
            // thread.
            Device.BeginInvokeOnMainThread(() => Execute(action));
        }

        void ViewModel_OnError(object sender, string message)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // A failed call keeps the actions known on the device; an answer without an object
                // means the code names nothing the user can reach.
                if (!ViewModel.ResponseReceived)
                {
                    ViewModel.StatusText = L.T("The server could not be reached");
                    return;
                }
                await DisplayAlert(L.T("Unknown QR-code"), L.T("The scanned object was not found"), L.T("OK"));
                await Navigation.PopAsyncFixed();
            });
        }

        async void Execute(QrActionEnum action)
        {
            // HelpdeskObject is read when the action runs. An action value without a case does
            // nothing.
            var info = ViewModel.HelpdeskObject;
            switch (action)
            {
                case QrActionEnum.ShowAsset:
                    // A building opens as an asset list filtered to that building; any other
                    // object type opens a single asset report by its master id.
                    if (info.ObjectType == CalbedexFmObjectTypeEnum.Building)
                        await Navigation.PushAsyncFixed(new AssetListPage(new AssetFilter { BuildingMasterId = info.MasterID }, 0, info.Name));
                    else
                        await Navigation.PushAsyncFixed(new AssetReportPage(info.MasterID, info.Name));
                    break;
                case QrActionEnum.RegisterHelpdesk:
                    await Navigation.PushAsyncFixed(new RegisterHelpdeskPage(new RegisterHelpdeskViewModel(info)));
                    break;
                case QrActionEnum.CreateWorkOrder:
                    // The work order starts empty and takes its placement from the scanned object
                    // before its editor opens modally.
                    var viewModel = new EditWorkOrderViewModel(RpcUtilities.GetEmptyWorkOrder(), WorkOrderMobileAction.Add);
                    viewModel.SetPlacement(GetPlacement(info));
                    await Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(new EditWorkOrderPage(viewModel)));
                    break;
            }
        }

        /// <summary>The scanned object as the placement of a new work order.</summary>
        static PlacementResponse GetPlacement(HelpdeskObjectInfo info)
        {
            // The building id comes from the object's BuildingMasterId. Its name falls back to the
            // building cache when the object info has none, and stays null if the cache has no
            // such building.
            var placement = new PlacementResponse
            {
                BuildingMasterID = info.BuildingMasterId,
                BuildingName = info.BuildingName ?? BuildingCache.Instance.GetBuilding(info.BuildingMasterId)?.Name
            };
            // The object type then refines the placement. A building replaces the building id with
            // its own master id. A room sets the room id and name, e.g. master id 42 with no
            // RoomName gives RoomMasterID 42 and RoomName equal to info.Name. Building parts and
            // assets fill the building part fields. Any other type leaves only the building set.
            switch (info.ObjectType)
            {
                case CalbedexFmObjectTypeEnum.Building:
                    placement.BuildingMasterID = info.MasterID;
                    break;
                case CalbedexFmObjectTypeEnum.RoomMasterRecord:
                    placement.RoomMasterID = info.MasterID;
                    placement.RoomName = info.RoomName ?? info.Name;
                    break;
                case CalbedexFmObjectTypeEnum.BuildingPart:
                case CalbedexFmObjectTypeEnum.Asset:
                    placement.BuildingPartMasterID = info.MasterID;
                    placement.BuildingPartName = info.Name;
                    break;
            }
            return placement;
        }
    }
}
