/*
 * Shows the asset folders for the current building and room filter, plus an outbox entry, in one
 * form view on the page. The constructor creates the view model, wires its events, calls
 * Initialize and restores the last-used building and room from the user config. The view model
 * sends folder lists through FoldersReady, and the page rebuilds the Assets section on the main
 * thread. The building and room pickers are pushed from the filter taps and popped once the view
 * model's placement is updated. After a new asset is added, handlers on the outbox Sent and
 * NoInternet events refresh the list either from the server or locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Utilities;
using FM.Common.Views;
using MR.Gestures;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Common.Converters;
using Common.DependencyServices;
using Common.Extensions;
using FM.Assets.Caching;
using FM.Common.Caching;
using FM.Common.Models;
using FM.Service;
using FMApp.Assets.ViewModels;
using FMApp.Common.ViewModels;
using FMApp.Common.Views;
using Common.Caching;
using Common.Caching.Synchronization;
using Common.Controls;
using Common.Controls.FAB;
using Common.Controls.Form;
using Common.Models;
using FMApp.Common.Models;
using Rg.Plugins.Popup.Contracts;

namespace FMApp.Assets.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssetMainPage : ContentPage
    {
        /// <summary>
        /// selectBuildingOpened is set when the building picker is pushed. It stops OnAppearing
        /// from reopening the picker when the user comes back without picking, and it is cleared
        /// once the filter has a building.
        /// </summary>
        AssetMainViewModel ViewModel;
        private bool listCreated;
        private bool selectBuildingOpened;
        private FormSection outBoxSection;
        /// <summary>
        /// Stays true until the first OnAppearing, so that appearance skips ViewModel.Update
        /// because the constructor has already called Initialize.
        /// </summary>
        private bool justCreated = true;

        Dictionary<string, NavigateFormEntry> WorkOrderFolderToFormEntry = new Dictionary<string, NavigateFormEntry>();

        public AssetMainPage()
        {
            this.InitializeComponent();

            this.ViewModel = new AssetMainViewModel();
            // ViewModel must exist before InitializeFormView, because the outbox entry binds to
            // its OutboxNumber property.
            this.BindingContext = this.ViewModel;

            InitializeFormView();

            Outbox<AssetAction>.Instance.Sent += Outbox_Changed;

            // Handlers are attached before Initialize, so any FoldersReady or NewAsset raised
            // during initialization reaches this page.
            ViewModel.NewAsset += NewAsset_Clicked;
            ViewModel.FoldersReady += ViewModel_FoldersReady;
            ViewModel.QrCodeClicked += ViewModel_QrCodeClicked;
            ViewModel.Initialize();

            // The floating action button, which raises NewAsset, is hidden for external users.
            this.FolderView.HasFab = !UserCache.Instance.Settings.IsExternal;
            
            if (!UserCache.Instance.Settings.ShowQrButton)
            {
                this.ToolbarItems.Remove(this.QrButton);
            }

            NavigationPage.SetBackButtonTitle(this, Language.Translate("Back"));

            this.BuildingFilter.Tapped += SelectFilterBuilding;
            this.RoomFilter.Tapped += SelectFilterRoom;

            // A stored room is used only together with a stored building. Building 12 with room 0
            // gives UpdatePlacement(12), while a room id with no building id is ignored.
            if (UserCache.Instance.Config.LastUsedBuildingMasterID > 0)
            {
                if (UserCache.Instance.Config.LastUsedRoomMasterID > 0)
                {
                    this.ViewModel.UpdatePlacement(UserCache.Instance.Config.LastUsedBuildingMasterID,
                        UserCache.Instance.Config.LastUsedRoomMasterID);
                }
                else
                {
                    this.ViewModel.UpdatePlacement(UserCache.Instance.Config.LastUsedBuildingMasterID);
                }
            }

        }

        private async void ViewModel_QrCodeClicked(object sender, EventArgs e)
        {
            // The scanner is pushed only after camera permission is granted. Otherwise the user
            // can jump to the OS settings screen.
            if (await DependencyService.Get<ICheckPermissionService>().RequestPermission(Permission.Camera))
            {
                QrScanPage scanPage = new QrScanPage(L.T("Scan a valid QR-code"), false);
                scanPage.QrScanned += this.Info_QrScanned;
                await this.Navigation.PushAsyncFixed(scanPage);
            }
            else
            {
                string message = L.T("Allow the app to access your Camera in order to take photos. Change permission in Settings and try again.");

                bool result = await DisplayAlert(L.T("Access denied"), message, L.T("Open Settings"), L.T("Cancel"));

                if (result)
                {
                       PermissionUtil.OpenPermissionSettings();
                }
            }
        }

        private void Info_QrScanned(object sender, QRObject qrObject)
        {
            // A null object means the scanned code could not be parsed, so an alert is shown and
            // nothing is navigated.
            if (qrObject == null)
            {
                this.DisplayAlert(
                    L.T("Invalid QR-code"),
                    L.T("You have scanned a QR-code which could not be read. Please scan a valid Calbedex QR-code"),
                    L.T("OK"));


                return;
            }
            // Asset codes open the asset report directly. Every other object type goes to the
            // generic QR result page.
            if (qrObject.ObjectType == CalbedexFmObjectTypeEnum.Asset)
            {
                AssetReportPage page = new AssetReportPage(qrObject.MasterID, qrObject.AssetLabel);
                this.Navigation.PushAsyncFixed(page);
            }
            else
            {
                Device.BeginInvokeOnMainThread(() => this.Navigation.PushAsyncFixed(
                    new QrResultPage(qrObject.ToHelpdeskObjectInfo())));
            }
        }

        private void InitializeFormView()
        {
            // The outbox section is kept in a field so ViewModel_FoldersReady can put the same
            // instance back after each rebuild.
            this.outBoxSection = new FormSection
            {
                Title = "",
                Children = new List<FormEntry>
                {
                    new NavigateFormEntry(this.ViewModel, nameof(this.ViewModel.OutboxNumber))
                    {
                        Label  = Language.Translate("Outbox"),
                        Clicked = () => this.Navigation.PushAsyncFixed(new AssetOutboxPage())
                    },
                },
            };
            // The empty Assets section has the same UID as the section that ViewModel_FoldersReady
            // later builds, which holds its place until folders arrive.
            var sections = new List<FormSection>
            {
                new FormSection(){ Title = L.T("Assets"), UID = "AssetFolderSection" },
                this.outBoxSection,
            };
            this.FolderView.Items = sections;
        }
        private void Outbox_Changed(object sender, AssetAction e)
        {
            // Every completed outbox send refreshes the sign position cache.
            UserCache.Instance.SignPositionCache.Update(false, true);
        }
        /// <summary>
        /// The default parameters let OnAppearing call this without a tap. With no filter yet,
        /// selectedId falls back to 0.
        /// </summary>
        private void SelectFilterBuilding(object sender = null, TapEventArgs tapEventArgs = null)
        {
            SelectLocationPage page = new SelectLocationPage(new SelectLocationPageSettings(SelectLocationType.SelectBuilding),
                selectedId: ViewModel.Filter?.BuildingMasterId ?? 0);
            page.SelectionFinishedHandler += Page_BuildingSelected;

            // The flag is set before the push, so the OnAppearing that runs when the picker closes
            // does not open it again.
            this.selectBuildingOpened = true;
            Device.BeginInvokeOnMainThread(() => this.Navigation.PushAsyncFixed(page));
        }

        private void Page_BuildingSelected(object sender, SelectedLocation selectedLocation)
        {
            // Only the building id is passed here, and the picker page is then popped on the main
            // thread.
            this.ViewModel.UpdatePlacement(selectedLocation.SelectedBuilding.MasterID);
            Device.BeginInvokeOnMainThread(() => this.Navigation.PopAsyncFixed());
        }

        private void SelectFilterRoom(object sender, TapEventArgs tapEventArgs)
        {
            // The room picker gets the filter's current building and room ids.
            SelectRoomPage page = new SelectRoomPage(this.ViewModel.Filter.BuildingMasterId,
                this.ViewModel.Filter.RoomMasterId);
            page.RoomSelected += Room_Selected;
            this.Navigation.PushAsyncFixed(page);
        }

        private void Room_Selected(object sender, RoomMobile room)
        {
            ((SelectRoomPage) sender).RoomSelected -= Room_Selected;
            // The room id is passed by name, so only the room part of the placement is given.
            this.ViewModel.UpdatePlacement(roomMasterId: room.MasterID);
            Device.BeginInvokeOnMainThread(() => this.Navigation.PopAsyncFixed());
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Later appearances, such as coming back from a child page, reload the folders through
            // Update(true, true).
            if (!this.justCreated)
            {
                this.ViewModel.Update(true, true);
            }
            this.justCreated = false;

            // With no building in the filter, the last-used building is applied. If there is none,
            // the picker opens once per missing selection.
            if (this.ViewModel.FilterBuildingMasterId <= 0)
            {
                if (UserCache.Instance.Config.LastUsedBuildingMasterID > 0)
                {
                    this.ViewModel.UpdatePlacement(UserCache.Instance.Config.LastUsedBuildingMasterID);
                }
                else if (!this.selectBuildingOpened)
                {
                    SelectFilterBuilding();
                }
            }
            else
            {
                this.selectBuildingOpened = false;
            }


        }

        private void ViewModel_FoldersReady(object sender, List<AssetFolder> folders)
        {
            // The folder list can arrive off the UI thread, so the form is rebuilt on the main
            // thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                FormSection section = new FormSection { Title = L.T("Assets"), UID = "AssetFolderSection" };
                // An empty list gives one row with no Clicked handler, labelled "<No assets>".
                if (folders.Count == 0)
                {
                    section.Children.Add(new NavigateFormEntry(L.T("<No assets>"), "")
                    {
                        UID = this.ViewModel.FilterUID + "NoAssets"
                    });
                }
                foreach (var folder in folders)
                {
                    // The UID joins FilterUID, classification id and name. For example, FilterUID
                    // "F1", id 7 and name "Pumps" give "F1_7_Pumps".
                    section.Children.Add(new NavigateFormEntry(folder.Name, folder.Count)
                    {
                        Clicked = () => FolderSelected(folder),
                        UID = this.ViewModel.FilterUID + "_" + folder.ClassificationMasterId + "_" + folder.Name
                    });
                }

                // The whole item list is replaced, with the outbox section kept second.
                this.FolderView.UpdateItems(new List<FormSection> { section, this.outBoxSection });
            });
        }

        private void FolderSelected(AssetFolder folder)
        {
            // The list page gets a filter narrowed to the chosen folder, along with its
            // classification id and name.
            this.Navigation.PushAsyncFixed(new AssetListPage(this.ViewModel.CreateFilterForFolder(folder), folder.ClassificationMasterId, folder.Name));
        }

        private async void NewAsset_Clicked(object sender, EventArgs eventArgs)
        {
            AddAssetPage page = new AddAssetPage(this.ViewModel.GetNewAsset(), true);
            page.AddAssetSent += AssetAdded;
            // The add page is shown modally inside its own navigation page.
            await this.Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(page));
        }

        private void AssetAdded(object sender, EventArgs eventArgs)
        {
            // Both outcomes of the upcoming send are watched, and each handler detaches itself
            // when it runs. IsPullingToRefresh marks the list as refreshing in the meantime.
            Outbox<AssetAction>.Instance.Sent += RefreshViewRemote;
            Outbox<AssetAction>.Instance.NoInternet += RefreshViewLocal;
            this.ViewModel.IsPullingToRefresh = true;
        }

        private void RefreshViewRemote(object sender, AssetAction e)
        {
            // Once the asset reaches the server, the list is reloaded with Update(false) and the
            // sign position cache is refreshed.
            Outbox<AssetAction>.Instance.Sent -= RefreshViewRemote;
            this.ViewModel.Update(false);
            UserCache.Instance.SignPositionCache.Update(false);
        }

        private void RefreshViewLocal(object sender, EventArgs e)
        {
            // With no connection, the list is reloaded with Update(true) instead.
            Outbox<AssetAction>.Instance.NoInternet -= RefreshViewLocal;
            this.ViewModel.Update(true);
        }
    }
}
