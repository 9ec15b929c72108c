/*
 * Shows a map of buildings, lots and registration signs, lets the user pick a location or tap for
 * nearby registrations, and opens pages to create or view work orders, tickets and assets. The
 * constructors build a LocationViewModel and subscribe to its events. OnAppearing creates the
 * BuildingMap after a delay, and InitializeMap then wires the map's events, adds entries and moves
 * the camera. UpdateRegistrations reads the current SignFilter, fetches signs from the view model
 * and pushes them to the map. Location monitoring through the LocationHelper singleton starts and
 * stops with page appearance, guarded by a flag. Tapping the map opens a DrawingCallout, and the
 * create flows wait for an outbox Sent event before reloading the signs.
 */
using Common.Caching;
using Common.Caching.Synchronization;
using Common.Converters;
using Common.Controls;
using Common.DependencyServices;
using Common.Extensions;
using Common.Models;
using Common.Utilities;
using Calbedex.Shared.Geometry2D;
using FM.Common.Caching;
using FM.Common.Models;
using FM.Common.ViewModels;
using FM.PreventiveMaintenance.Caching;
using FMApp.Assets.Views;
using FMApp.Common.ViewModels;
using FMApp.Common.Views;
using FMApp.PreventiveMaintenance.ViewModels;
using FMApp.PreventiveMaintenance.Views;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FM.PreventiveMaintenance;
using FM.Assets.Caching;
using FM.Service;
using FMApp.Assets;
using FM;

namespace FM.Common.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocationPage : ContentPage {
        /// <summary>
        /// Guards AnimateToCurrentLocation so only one GPS request is in flight at a time; it is
        /// reset in that method's finally block.
        /// </summary>
        private bool awaitingLocation;
        /// <summary>
        /// Stays null until DelayedInitialize runs on the main thread, which is why location,
        /// permission and refresh handlers check for null before touching it.
        /// </summary>
        private BuildingMap CustomMap;
        /// <summary>
        /// Makes StartLocationMonitoring and StopLocationMonitoring idempotent, so handlers on the
        /// LocationHelper singleton are never subscribed twice and never removed when absent.
        /// </summary>
        private bool LocationMonitoringStarted;
        private LocationViewModel ViewModel;
        /// <summary>
        /// Set to true only after the map has been created and added to the grid;
        /// RefreshEntriesOnMap, AddEntriesToMap and InitializeMap return early while it is false,
        /// and OnAppearing uses it to choose between creating the map and showing it again.
        /// </summary>
        private bool HasBeenInitialized;
        /// <summary>
        /// Non-null while a callout is on screen; CustomMap_Tapped treats a non-null value as a
        /// request to close the callout rather than open a new one.
        /// </summary>
        private DrawingCallout Callout2D = null;
        private Image CalloutSpot2D = null;
        /// <summary>
        /// A public delegate field, not an event; SelectionFinished invokes it after saving the
        /// last-used building.
        /// </summary>
        public EventHandler<SelectedLocation> SelectionFinishedHandler;
        /// <summary>
        /// Raised with null event args both by the iOS close button and by the hardware back
        /// button.
        /// </summary>
        public event EventHandler SelectionCancelledHandler;
        private bool IsModal = false;
        /// <summary>
        /// Cleared when a constructor receives a preselected building or lot, so GPS updates and
        /// entry refreshes do not replace the caller's selection with the nearest one.
        /// </summary>
        private bool ShouldAutoSelectNearestLocation = true;
        List<SignPosition> currentSignPositions = null;
        /// <summary>
        /// Replaced as a whole by the filter page result or by a new default instance on clear;
        /// UpdateRegistrations and CustomMap_Tapped read its ObjectType, SearchText and ShowButton.
        /// </summary>
        private SignFilter signFilter = new SignFilter();
        private CalbedexFmObjectTypeEnum objectTypeToDisplay;
        /// <summary>
        /// Raises PropertyChanged only when the value actually changes.
        /// </summary>
        public CalbedexFmObjectTypeEnum ObjectTypeToDisplay {
            get => objectTypeToDisplay; set {
                if (objectTypeToDisplay != value) {
                    objectTypeToDisplay = value;
                    OnPropertyChanged(nameof(ObjectTypeToDisplay));
                }
            }
        }

        /// <summary>
        /// Copied into the map when DelayedInitialize creates it, so a later assignment does not
        /// reach an existing map.
        /// </summary>
        public uint ClusterColor = 0x99005588;
        public uint SelectedColor = 0x99FF0000;
        /// <summary>
        /// Snapshot of the selected position taken when the callout's create button is pressed; the
        /// parameterless AddTicket, AddWorkOrder and AddAsset read it, and it stays (0,0) when
        /// nothing was selected.
        /// </summary>
        Double2 gpsPos;
        /// <summary>
        /// Blocks a second filter page from being pushed while one is open; FilterSelected clears
        /// it.
        /// </summary>
        bool filterClicked = false;

        /// <summary>
        /// Builds the page in ClickableSigns mode and subscribes all ten view model events before
        /// binding. UpdateRegistrations runs here before any map exists, so its null-conditional
        /// map calls do nothing and only the view model's filter fields are updated.
        /// </summary>
        public LocationPage() {
            ViewModel = new LocationViewModel(new SelectLocationPageSettings(SelectLocationType.ClickableSigns));
            ViewModel.MyLocationClicked += MyLocationClicked;
            ViewModel.ListModeClicked += ListModeClicked;
            ViewModel.SelectBuildingClicked += SelectBuildingClicked;
            ViewModel.SelectLocationClicked += SelectLocationClicked;
            ViewModel.MapEntriesChanged += MapEntriesChanged;
            ViewModel.RefreshClicked += RefreshClicked;
            ViewModel.CreateOnBuildingClicked += OnCreateOnBuildingClicked;
            ViewModel.CreateOnLocationClicked += OnCreateOnLocationClicked;
            ViewModel.ClearFilterClicked += ViewModel_ClearFilterClicked;
            ViewModel.FilterClicked += ViewModel_FilterClicked;
            BindingContext = ViewModel;
            InitializeComponent();
            ViewModel.Initialize();
            UpdateRegistrations();
        }

        /// <summary>
        /// Preselects a building or lot when selectedId is above zero and matches the mode, and
        /// seeds SelectedPosition from gpsPosition, which ZoomOrSelectNearestLocation later uses to
        /// place the marker. Unlike the parameterless constructor, this one does not subscribe the
        /// create, filter and clear-filter events.
        /// </summary>
        public LocationPage(SelectLocationPageSettings settings, int selectedId = 0, Double2? gpsPosition = null, bool modal = false, bool isReadOnly = false) {
            IsModal = modal;
            Xamarin.Forms.NavigationPage.SetBackButtonTitle(this, L.T("Back"));
            ViewModel = new LocationViewModel(settings);
            ViewModel.MyLocationClicked += MyLocationClicked;
            ViewModel.ListModeClicked += ListModeClicked;
            ViewModel.SelectBuildingClicked += SelectBuildingClicked;
            ViewModel.SelectLocationClicked += SelectLocationClicked;
            ViewModel.MapEntriesChanged += MapEntriesChanged;
            ViewModel.RefreshClicked += RefreshClicked;
            ViewModel.IsReadOnly = isReadOnly;
            // Lots and Buildings are the only modes that use selectedId; in any other mode the id
            // is ignored and auto-selection stays enabled.
            if (selectedId > 0) {
                if (settings.Type == SelectLocationType.Buildings) {
                    ViewModel.SelectedBuilding = BuildingCache.Instance.GetBuilding(selectedId);
                    ShouldAutoSelectNearestLocation = false;
                } else if (settings.Type == SelectLocationType.Lots) {
                    ViewModel.SelectedLot = LotCache.Instance.GetLot(selectedId);
                    ShouldAutoSelectNearestLocation = false;
                }
            }
            if (gpsPosition != null) {
                ViewModel.SelectedPosition = gpsPosition;
            }
            BindingContext = ViewModel;
            InitializeComponent();
            // Read-only mode removes every toolbar item declared in XAML.
            if (isReadOnly) {
                ToolbarItems.Clear();
            }
            // Added after the read-only clear, so the iOS close button remains even on a read-only
            // modal page.
            if (IsModal && Device.RuntimePlatform == "iOS") {
                var toolbarItem = ToolbarExtensions.CreateCloseButton(new Command(CloseModal), true);
                toolbarItem.SetIsLeftBarButton();
                ToolbarItems.Add(toolbarItem);
            }
            // Runs after the selection presets and IsReadOnly have been assigned on the view
            // model.
            ViewModel.Initialize();
        }

        private void RefreshClicked(object sender, EventArgs e) {
            UpdateRegistrations();
        }

        /// <summary>
        /// The flag is set before the await, so a second tap during the modal push returns at once.
        /// </summary>
        private async void ViewModel_FilterClicked(object sender, EventArgs e) {
            if (filterClicked) { return; }
            filterClicked = true;
            SignFilterMainPage signFilterMainPage = new SignFilterMainPage(signFilter);
            signFilterMainPage.SignFilterSelected += FilterSelected;
            // The filter page is shown modally inside its own navigation page; its result comes
            // back through SignFilterSelected.
            await Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(signFilterMainPage), true);
        }

        /// <summary>
        /// Resets to a default filter, hides the filter bar and reloads the signs, all on the main
        /// thread.
        /// </summary>
        private void ViewModel_ClearFilterClicked(object sender, EventArgs e) {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                signFilter = new SignFilter();
                ViewModel.ShowFilterBar = false;
                UpdateRegistrations();
            });
        }

        /// <summary>
        /// Unsubscribes first so the filter page no longer holds this page's handler, then stores
        /// the new filter, closes the modal and reloads the signs on the main thread.
        /// </summary>
        private void FilterSelected(object sender, SignFilter e) {
            ((SignFilterMainPage)sender).SignFilterSelected -= FilterSelected;
            filterClicked = false;
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                signFilter = e;
                Navigation.PopModalAsyncFixed(true);
                UpdateRegistrations();
            });
        }

        /// <summary>
        /// Fire-and-forget async method called from the constructor, OnAppearing, InitializeMap,
        /// refresh, filter changes, tile updates and outbox Sent events. The filter's object type
        /// and text are written to the view model before GetRegistrationItems is awaited.
        /// </summary>
        private async void UpdateRegistrations() {
            ViewModel.ObjectTypeToDisplay = signFilter.ObjectType;
            ViewModel.FilterText = signFilter.ToString();

            List<RegistrationSign> regs = await ViewModel.GetRegistrationItems();

            // Each tuple is (text, position, color) in the form SetTextSigns takes.
            List<(string, Double2, uint)> items = regs.Select(x => (x.Text, x.Position, x.Color)).ToList();
            // Both sides are lowercased, so the match ignores case and may occur anywhere; for
            // example, the search "pump" keeps "Water Pump 3".
            if (!string.IsNullOrEmpty(signFilter.SearchText)) {
                items = items.Where(t => (t.Item1.ToLower().IndexOf(signFilter.SearchText.ToLower()) > -1)).ToList();
            }
            // Shows the count left after the search, for example "12 results" when twelve signs
            // match.
            ViewModel.FilterSubText = $"{items.Count} {L.T("Results").ToLower()}";
            // The filter button and the filter bar are mutually exclusive, both derived from
            // ShowButton.
            ViewModel.ShowFilterButton = signFilter.ShowButton();
            ViewModel.ShowFilterBar = !signFilter.ShowButton();
            // The refresh and the sign update are posted separately and run in that order on the
            // main thread; before the map exists both are skipped by the null checks.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                CustomMap?.RequestRefresh();
            });

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                CustomMap?.SetTextSigns(items);
            });
        }

        /// <summary>
        /// Offers Ticket and Work order only when preventive maintenance editing is allowed. The
        /// choice is matched against the same localized strings, so cancelling or dismissing the
        /// sheet falls through every branch. This path reads SelectedPosition.Value, so a position
        /// must be selected.
        /// </summary>
        async void OnCreateOnLocationClicked(object sender, EventArgs e) {
            List<string> selections = new List<string>();
            if (UserCache.Instance.Settings.AllowEditPreventiveMaintenance) {
                selections.Add(L.T("Ticket")); selections.Add(L.T("Work order"));
            }
            string selected =
                await DisplayActionSheet(L.T("Select object type"), L.T("Cancel"), null, selections.ToArray());
            if (selected == L.T("Work order")) {
                AddWorkOrder(0, ViewModel.SelectedPosition.Value);
            } else if (selected == L.T("Asset")) {
                AddAsset(0);
            } else if (selected == L.T("Ticket")) {
                AddTicket(0);
            }
        }

        /// <summary>
        /// Same flow as the location variant, with Asset added when building-part editing is
        /// allowed; every branch reads SelectedBuilding.MasterID, so a building must be selected.
        /// </summary>
        async void OnCreateOnBuildingClicked(object sender, EventArgs e) {
            List<string> selections = new List<string>();
            if (UserCache.Instance.Settings.AllowEditPreventiveMaintenance) {
                selections.Add(L.T("Ticket")); selections.Add(L.T("Work order"));
            }
            if (UserCache.Instance.Settings.AllowEditBuildingParts) {
                selections.Add(L.T("Asset"));
            }
            string selected =
                await DisplayActionSheet(L.T("Select object type"), L.T("Cancel"), null, selections.ToArray());
            if (selected == L.T("Work order")) {
                AddWorkOrder(ViewModel.SelectedBuilding.MasterID);
            } else if (selected == L.T("Asset")) {
                AddAsset(ViewModel.SelectedBuilding.MasterID);
            } else if (selected == L.T("Ticket")) {
                AddTicket(ViewModel.SelectedBuilding.MasterID);
            }
        }

        /// <summary>
        /// The edit page is built from ViewModel.SelectedBuilding.
        /// </summary>
        private async void AddTicket(int buildingMasterID) {
            EditTicketPage editTicketPage = new EditTicketPage(ViewModel.SelectedBuilding);
            await Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(editTicketPage), true);
        }

        /// <summary>
        /// Latitude comes from X and longitude from Y, and they are copied only when both are
        /// nonzero; a position such as (59.9, 0) leaves the work order without coordinates. When a
        /// building id is given, its name is looked up in BuildingCache for the placement;
        /// otherwise an empty placement is set. The modal push and the popup pop are both started
        /// without being awaited.
        /// </summary>
        private void AddWorkOrder(int buildingMasterID = 0, Double2 mapPos = default(Double2)) {
            WorkOrderMobile workOrder = RpcUtilities.GetEmptyWorkOrder();
            if (mapPos.X != 0 && mapPos.Y != 0) {
                workOrder.Latitude = mapPos.X;
                workOrder.Longitude = mapPos.Y;
            }

            PlacementResponse response = new PlacementResponse();
            if (buildingMasterID > 0) {
                response = new PlacementResponse {
                    BuildingName = BuildingCache.Instance.GetBuilding(buildingMasterID).Name,
                    BuildingMasterID = buildingMasterID
                };
            }
            EditWorkOrderViewModel editViewModel = new EditWorkOrderViewModel(workOrder, WorkOrderMobileAction.Add);
            editViewModel.SetPlacement(response);
            EditWorkOrderPage editPage = new EditWorkOrderPage(editViewModel);
            Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(editPage), true);
            Navigation.PopPopupAsyncFixed(true);
        }

        /// <summary>
        /// Zero means the asset gets no related building.
        /// </summary>
        private void AddAsset(int buildingMasterID = 0) {
            AssetMobile asset = RpcUtilities.GetNewAsset();
            asset.RelatedBuildingMasterID = buildingMasterID;
            AddAssetPage addAssetPage = new AddAssetPage(asset, true);
            Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(addAssetPage), true);
            Navigation.PopPopupAsyncFixed(true);
        }

        /// <summary>
        /// Mirrors the permission state into the view model and, when it exists, the map.
        /// </summary>
        private void LocationPermissionUpdated(object sender, bool locationAllowed) {
            ViewModel.LocationAllowed = locationAllowed;
            if (CustomMap != null) {
                CustomMap.LocationAllowed = locationAllowed;
            }
        }

        /// <summary>
        /// Moves only the location marker; unlike a major change, it does not move the camera.
        /// </summary>
        private void MinorPositionChange(object sender, GeoPosition location) {
            if (CustomMap == null) {
                return;
            }
            CustomMap.CurrentLocation = new Double2(location.Latitude, location.Longitude);
        }

        /// <summary>
        /// Moves the marker, animates to zoom 17 and, unless the caller preselected something,
        /// selects the nearest entry.
        /// </summary>
        private void MajorPositionChange(object sender, GeoPosition location) {
            if (CustomMap == null) { return; }
            CustomMap.CurrentLocation = new Double2(location.Latitude, location.Longitude);
            CustomMap.AnimateTo(new MapPosition(CustomMap.CurrentLocation, zoom: 17));
            if (ShouldAutoSelectNearestLocation) {
                AutoSelectNearestLocation(location);
            }
        }

        /// <summary>
        /// Does nothing for invalid positions or in Positions mode, which has no case here. In
        /// Buildings and Lots modes an existing selection with a MasterID above zero is reselected;
        /// otherwise the closest entry within 0.5 of the user's position is chosen. ClickableSigns
        /// always takes the closest building. When nothing lies within range, SelectMapEntry
        /// receives null.
        /// </summary>
        private void AutoSelectNearestLocation(GeoPosition userGeoPos) {
            if (LocationHelper.IsValidLocation(userGeoPos)) {
                switch (ViewModel.SelectLocationType) {
                    case SelectLocationType.Buildings:
                        if (ViewModel.SelectedBuilding?.MasterID > 0) {
                            CustomMap?.SelectMapEntry(ViewModel.SelectedBuilding.MasterID);
                        } else {
                            CustomMap?.SelectMapEntry(
                              BuildingCache.Instance.GetClosestBuilding(userGeoPos, 0.5, ViewModel.LocationContext)
                                ?.MasterID);
                        }
                        break;

                    case SelectLocationType.ClickableSigns:
                        CustomMap?.SelectMapEntry(
                          BuildingCache.Instance.GetClosestBuilding(userGeoPos, 0.5, ViewModel.LocationContext)
                            ?.MasterID);
                        break;

                    case SelectLocationType.Lots:
                        if (ViewModel.SelectedLot?.MasterID > 0) {
                            CustomMap?.SelectMapEntry(ViewModel.SelectedLot.MasterID);
                        } else {
                            CustomMap?.SelectMapEntry(
                              LotCache.Instance.GetClosestLot(userGeoPos, 0.5, ViewModel.LocationContext)?.MasterID);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// On first appearance the map is only scheduled for creation; on later appearances it is
        /// made visible again. The signs are reloaded and monitoring is started on every
        /// appearance.
        /// </summary>
        protected override void OnAppearing() {
            base.OnAppearing();

            if (!HasBeenInitialized) {
                DelayedInitialize();
            } else {
                SetMapVisibility(true);
            }
            UpdateRegistrations();
            StartLocationMonitoring();
        }

        /// <summary>
        /// Monitoring stops before the map is hidden, so no position handler runs against a hidden
        /// renderer.
        /// </summary>
        protected override void OnDisappearing() {
            StopLocationMonitoring();
            SetMapVisibility(false);
            base.OnDisappearing();
        }

        /// <summary>
        /// Waits 500 ms, then builds the map on the main thread with this page's color and zoom
        /// callbacks. The map spans columns 0 to 1 and rows 0 to 1 of MainGrid. HasBeenInitialized
        /// is set before InitializeMap, which would otherwise return early.
        /// </summary>
        private async void DelayedInitialize() {
            await Task.Delay(500);
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                CustomMap = new BuildingMap {
                    GetEntryColor = GetEntryColor,
                    GetSelectedEntryColor = GetSelectedEntryColor,
                    ShouldZoomToBoundsForEntry = ShouldZoomToBoundsForEntry,
                    ClusterColor = ClusterColor,
                    LocationAllowed = ViewModel.LocationAllowed
                };
                MainGrid.Children.Add(CustomMap, 0, 2, 0, 2);
                global::Common.Utilities.Utilities.LowerChild(MainGrid, CustomMap);
                HasBeenInitialized = true;
                CustomMap.TileProviderUpdated += TileProviderUpdated;
                InitializeMap();
            });
        }
        /// <summary>
        /// Buildings and lots follow their settings flags; every other object type zooms to its
        /// bounds.
        /// </summary>
        private bool ShouldZoomToBoundsForEntry(MapEntry entry) {
            switch (entry.ObjectType) {
                case CalbedexFmObjectTypeEnum.Building:
                    return ViewModel.Settings.ZoomToBoundsForBuilding;
                case CalbedexFmObjectTypeEnum.Lot:
                    return ViewModel.Settings.ZoomToBoundsForLot;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Object types other than Building and Lot get 0 as their color.
        /// </summary>
        private uint GetEntryColor(MapEntry entry) {
            switch (entry.ObjectType) {
                case CalbedexFmObjectTypeEnum.Building:
                    return ViewModel.Settings.BuildingColor;
                case CalbedexFmObjectTypeEnum.Lot:
                    return ViewModel.Settings.LotColor;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Mirrors GetEntryColor for the selected state, again with 0 for other object types.
        /// </summary>
        private uint GetSelectedEntryColor(MapEntry entry) {
            switch (entry.ObjectType) {
                case CalbedexFmObjectTypeEnum.Building:
                    return ViewModel.Settings.SelectedBuildingColor;
                case CalbedexFmObjectTypeEnum.Lot:
                    return ViewModel.Settings.SelectedLotColor;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Only Android toggles renderer visibility; on other platforms this does nothing.
        /// </summary>
        private void SetMapVisibility(bool visible) {
            if (Device.RuntimePlatform == Device.Android) {
                CustomMap?.SetRendererVisibility(visible);
            }
        }

        /// <summary>
        /// Subscribes all three LocationHelper events before monitoring starts, so the first
        /// updates are not missed.
        /// </summary>
        private void StartLocationMonitoring() {
            if (LocationMonitoringStarted) { return; }
            LocationHelper.Instance.PermissionStatusUpdated += LocationPermissionUpdated;
            LocationHelper.Instance.MajorPositionChange += MajorPositionChange;
            LocationHelper.Instance.MinorPositionChange += MinorPositionChange;
            LocationHelper.Instance.StartMonitoring(50);
            LocationMonitoringStarted = true;
        }

        /// <summary>
        /// The flag is cleared first; the handlers are then removed and monitoring stops.
        /// </summary>
        private void StopLocationMonitoring() {
            if (!LocationMonitoringStarted) { return; }
            LocationMonitoringStarted = false;
            LocationHelper.Instance.PermissionStatusUpdated -= LocationPermissionUpdated;
            LocationHelper.Instance.MajorPositionChange -= MajorPositionChange;
            LocationHelper.Instance.MinorPositionChange -= MinorPositionChange;
            LocationHelper.Instance.StopMonitoring();
        }

        /// <summary>
        /// Redraws the entries, then runs auto-selection against the last saved GPS position.
        /// </summary>
        private void MapEntriesChanged(object sender, List<MapEntry> entries) {
            RefreshEntriesOnMap();
            if (ShouldAutoSelectNearestLocation) {
                AutoSelectNearestLocation(LocationHelper.SavedPosition);
            }
        }

        /// <summary>
        /// Refreshes entries already on the map while holding the cache singletons as locks.
        /// ClickableSigns takes the building lock before the lot lock, the same order used in
        /// AddEntriesToMap. Each case builds a Double2 from SavedPosition, so a saved position must
        /// exist. Positions mode has no case and only makes sure monitoring is running.
        /// </summary>
        private void RefreshEntriesOnMap() {
            if (!HasBeenInitialized) { return; }

            switch (ViewModel.SelectLocationType) {
                case SelectLocationType.ClickableSigns:
                    // Zero is passed as the selected id, so nothing is preselected among the
                    // clickable signs.
                    lock (BuildingCache.Instance) { lock (LotCache.Instance) { CustomMap.RefreshBuildings(ViewModel.MapEntries, 0, new Double2(LocationHelper.SavedPosition.Latitude, LocationHelper.SavedPosition.Longitude)); } }
                    break;

                case SelectLocationType.Buildings:
                    lock (BuildingCache.Instance) {
                        CustomMap.RefreshBuildings(ViewModel.MapEntries, ViewModel.SelectedBuilding?.MasterID,
                          new Double2(LocationHelper.SavedPosition.Latitude, LocationHelper.SavedPosition.Longitude));
                        // In Buildings mode the map restricts selection to buildings.
                        CustomMap.RestrictSelectionToBuildings = true;
                    }
                    break;

                case SelectLocationType.Lots:
                    lock (LotCache.Instance) {
                        CustomMap.RefreshBuildings(ViewModel.MapEntries, ViewModel.SelectedLot?.MasterID,
                          new Double2(LocationHelper.SavedPosition.Latitude, LocationHelper.SavedPosition.Longitude));
                    }
                    break;
            }

            StartLocationMonitoring();
        }

        /// <summary>
        /// Moves the camera once before the map events are wired and again at the end, so the
        /// selection and zoom are applied after the entries and signs are added. Entries are added
        /// only when the map has no buildings and the view model is not busy.
        /// </summary>
        private void InitializeMap() {
            if (!HasBeenInitialized) { return; }

            ZoomOrSelectNearestLocation();

            CustomMap.LocationSelected += OnLocationSelected;
            CustomMap.Tapped += CustomMap_Tapped;
            CustomMap.OtherThanTappedDetected += CustomMap_OtherGestureDetected;

            StartLocationMonitoring();
            if (!CustomMap.Buildings.Any() && !ViewModel.IsBusy) {
                AddEntriesToMap();
            }
            UpdateRegistrations();
            ZoomOrSelectNearestLocation();
        }

        /// <summary>
        /// Any gesture other than a tap closes the callout.
        /// </summary>
        private void CustomMap_OtherGestureDetected(object sender, EventArgs e) {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                CloseCallout2D();
            });
        }

        /// <summary>
        /// A tile provider change reloads the signs, which also asks the map to refresh.
        /// </summary>
        private void TileProviderUpdated(object sender, EventArgs e) {
            UpdateRegistrations();
        }

        /// <summary>
        /// A selected position takes priority: it is marked and, unless a lot is selected, the
        /// camera zooms to 20. Otherwise an available saved GPS position sets the marker, zooms to
        /// 17 and may auto-select the nearest entry. With neither, the camera is left alone.
        /// </summary>
        private void ZoomOrSelectNearestLocation() {
            if (ViewModel.SelectedPosition != null) {
                CustomMap.SelectedLocation = ViewModel.SelectedPosition.Value;
                if (ViewModel.SelectedLot == null) {
                    CustomMap.AnimateTo(new MapPosition(ViewModel.SelectedPosition.Value, zoom: 20));
                }
            } else if (LocationHelper.SavedPosition != null && LocationHelper.SavedPosition.IsAvailable) {
                CustomMap.CurrentLocation = new Double2(LocationHelper.SavedPosition.Latitude, LocationHelper.SavedPosition.Longitude);
                CustomMap.AnimateTo(new MapPosition(CustomMap.CurrentLocation, zoom: 17));
                if (ShouldAutoSelectNearestLocation) {
                    AutoSelectNearestLocation(LocationHelper.SavedPosition);
                }
            }
        }

        /// <summary>
        /// Loads entries into the map through Initialize rather than RefreshBuildings, using the
        /// same lock order and SavedPosition requirement as RefreshEntriesOnMap.
        /// </summary>
        private void AddEntriesToMap() {
            if (!HasBeenInitialized) { return; }

            switch (ViewModel.SelectLocationType) {
                case SelectLocationType.ClickableSigns:
                    lock (BuildingCache.Instance) {
                        lock (LotCache.Instance) {
                            // In ClickableSigns mode the camera position is saved and restored
                            // around Initialize, so loading the signs does not move the view.
                            MapPosition pos = CustomMap.Position;
                            CustomMap.Initialize(ViewModel.MapEntries, 0, new Double2(LocationHelper.SavedPosition.Latitude, LocationHelper.SavedPosition.Longitude));
                            CustomMap.Position = pos;
                        }
                    }
                    break;

                case SelectLocationType.Buildings:
                    lock (BuildingCache.Instance) {
                        CustomMap.Initialize(ViewModel.MapEntries, ViewModel.SelectedBuilding?.MasterID,
                          new Double2(LocationHelper.SavedPosition.Latitude, LocationHelper.SavedPosition.Longitude));
                        CustomMap.RestrictSelectionToBuildings = true;
                    }
                    break;

                case SelectLocationType.Lots:
                    lock (LotCache.Instance) {
                        CustomMap.Initialize(ViewModel.MapEntries, ViewModel.SelectedLot?.MasterID,
                          new Double2(LocationHelper.SavedPosition.Latitude, LocationHelper.SavedPosition.Longitude));
                    }
                    break;
            }

            StartLocationMonitoring();
        }

        /// <summary>
        /// The mode decides what a tap may select: ClickableSigns allows all three kinds, Buildings
        /// only buildings, Lots lots and positions, and Positions only positions. The branches are
        /// tested in order: a building entry with ID above 0, a lot entry with ID above -1 (so ID 0
        /// is accepted), any other entry resolved to a lot by its first coordinate, then a bare map
        /// position resolved to the lot containing it. Anything else clears the selection; for
        /// example, a lot tapped in Buildings mode clears it.
        /// </summary>
        private void OnLocationSelected(object sender, BuildingMapSelection e) {
            bool selectBuilding = false;
            bool selectLot = false;
            bool selectPosition = false;
            switch (ViewModel.SelectLocationType) {
                case SelectLocationType.ClickableSigns:
                    selectBuilding = true;
                    selectLot = true;
                    selectPosition = true;
                    break;

                case SelectLocationType.Buildings:
                    selectBuilding = true;
                    break;

                case SelectLocationType.Lots:
                    selectLot = true;
                    selectPosition = true;
                    break;

                case SelectLocationType.Positions:
                    selectPosition = true;
                    break;
            }

            // Selecting a building clears any position marker and closes the callout.
            if (e.Entry?.ID > 0 && e.Entry.ObjectType == CalbedexFmObjectTypeEnum.Building && selectBuilding) {
                ViewModel.SelectedBuilding = BuildingCache.Instance.GetBuilding(e.Entry.ID);
                ViewModel.SelectedPosition = null;
                CustomMap.SelectedLocation = null;
                CloseCallout2D();
            } else if (e.Entry?.ID > -1 && e.Entry.ObjectType == CalbedexFmObjectTypeEnum.Lot && selectLot) {
                ViewModel.SelectedBuilding = null;
                ViewModel.SelectedLot = LotCache.Instance.GetLot(e.Entry.ID);
                ViewModel.SelectedPosition = e.MapPosition;
                CustomMap.SelectedLocation = e.MapPosition;
            } else if (e.Entry != null && selectPosition) {
                // The lot lookup can return null when the point lies in no lot; the position is
                // still selected.
                Lot lot = LotCache.Instance.GetLotFromPoint(e.Entry.Coordinates.First());
                ViewModel.SelectedBuilding = null;
                ViewModel.SelectedLot = lot;
                ViewModel.SelectedPosition = e.MapPosition;
                CustomMap.SelectedLocation = e.MapPosition;
            } else if (e.MapPosition != null && selectPosition) {
                Lot lot = LotCache.Instance.GetLotFromPoint(e.MapPosition.Value);
                ViewModel.SelectedBuilding = null;
                ViewModel.SelectedLot = lot;
                ViewModel.SelectedPosition = e.MapPosition;
                CustomMap.SelectedLocation = e.MapPosition;
            } else {
                ViewModel.SelectedBuilding = null;
                ViewModel.SelectedLot = null;
                ViewModel.SelectedPosition = null;
                CustomMap.SelectedLocation = null;
                CloseCallout2D();
            }
        }

        /// <summary>
        /// Saves the selected building as last used when both the building and the user cache
        /// exist, then opens BuildingPage even when no building is selected.
        /// </summary>
        public async void SelectBuildingClicked(object sender, EventArgs args) {
            if (ViewModel.SelectedBuilding != null && UserCache.Instance != null) {
                UserCache.Instance.Config.LastUsedBuildingMasterID = ViewModel.SelectedBuilding.MasterID;
                UserCache.Instance.Config.Save();
            }
            BuildingPage buildingPage = new BuildingPage(ViewModel.SelectedBuilding);
            await Navigation.PushAsyncFixed(buildingPage, true);
        }

        /// <summary>
        /// The list page is popped first, and BuildingPage is pushed only when the list returned a
        /// building.
        /// </summary>
        private async void SelectionFromListFinished(object sender, SelectedLocation e) {
            await Navigation.PopAsyncFixed();
            if (e.SelectedBuilding != null) {
                if (e.SelectedBuilding != null && UserCache.Instance != null) {
                    UserCache.Instance.Config.LastUsedBuildingMasterID = e.SelectedBuilding.MasterID;
                    UserCache.Instance.Config.Save();
                }
                BuildingPage buildingPage = new BuildingPage(e.SelectedBuilding);
                await Navigation.PushAsyncFixed(buildingPage, true);
            }
        }

        /// <summary>
        /// Reads SelectedPosition.Value, so a position must be selected. No building is passed, so
        /// SelectionFinished does not update the last-used building on this path.
        /// </summary>
        private void SelectLocationClicked(object sender, EventArgs args) {
            SelectionFinished(new SelectedLocation {
                SelectedLot = ViewModel.SelectedLot,
                SelectedPosition = ViewModel.SelectedPosition.Value
            });
        }

        /// <summary>
        /// The list always shows buildings, whatever mode this page is in.
        /// </summary>
        private async void ListModeClicked(object sender, EventArgs args) {
            SelectLocationFromListPage page =
              new SelectLocationFromListPage(SelectLocationType.Buildings, ViewModel.LocationContext);
            page.LocationSelected += SelectionFromListFinished;
            await Navigation.PushAsyncFixed(page, true);
        }

        /// <summary>
        /// Saves the last-used building, when there is one, before notifying the caller.
        /// </summary>
        private void SelectionFinished(SelectedLocation location) {
            if (location.SelectedBuilding != null && UserCache.Instance != null) {
                UserCache.Instance.Config.LastUsedBuildingMasterID = location.SelectedBuilding.MasterID;
                UserCache.Instance.Config.Save();
            }
            SelectionFinishedHandler?.Invoke(this, location);
        }

        private void MyLocationClicked(object sender, EventArgs e) {
            AnimateToCurrentLocation();
        }

        /// <summary>
        /// The map first jumps to its current marker when the saved position is valid. Then, unless
        /// a request is already pending, it asks for one fresh fix with a 5 second timeout. The
        /// marker moves to the fix, and the camera animates again only when there was no saved
        /// position or the fix lies more than 0.5 from it by GeoPosition.Distance. Failures and
        /// timeouts are swallowed, and the flag is reset in every case.
        /// </summary>
        private async void AnimateToCurrentLocation() {
            // Animate to the current saved location to give immediate result.
            CloseCallout2D();
            IGeolocator locator = CrossGeolocator.Current;
            GeoPosition currentPosition = LocationHelper.SavedPosition;
            if (currentPosition != null && LocationHelper.IsValidLocation(currentPosition.Latitude, currentPosition.Longitude)) {
                CustomMap?.AnimateTo(new MapPosition(CustomMap.CurrentLocation, zoom: 17));
            }

            if (awaitingLocation || CustomMap == null || locator == null) { return; }

            awaitingLocation = true;
            try {
                Position result = await locator.GetPositionAsync(TimeSpan.FromMilliseconds(5000));
                if (LocationHelper.IsValidLocation(result)) {
                    CustomMap.CurrentLocation = new Double2(result.Latitude, result.Longitude);
                    if (currentPosition == null ||
                        global::Common.Models.GeoPosition.Distance(result.Latitude, result.Longitude, currentPosition.Latitude,
                          currentPosition.Longitude) >
                        0.5) {
                        CustomMap.AnimateTo(new MapPosition(CustomMap.CurrentLocation, zoom: 17));
                    }
                }
            } catch (Exception) {
                //ignorer
            } finally {
                awaitingLocation = false;
            }
        }
        /// <summary>
        /// Pops the modal first, then tells the caller that the selection was cancelled.
        /// </summary>
        private void CloseModal() {
            Navigation.PopModalAsyncFixed(true);
            SelectionCancelledHandler?.Invoke(this, null);
        }

        /// <summary>
        /// Raises the cancel event, then leaves the default back navigation unchanged.
        /// </summary>
        protected override bool OnBackButtonPressed() {
            SelectionCancelledHandler?.Invoke(this, null);
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Ignored while the map is clustered or the tap is cancelled. The tap center is scaled
        /// into tile pixels; for example, (100, 200) with a scale of 2 gives (200, 400). If a
        /// callout is open or a building is selected, the tap only clears them. Otherwise a new
        /// callout lists the nearest registrations, and the GPS marker shows only when the list is
        /// empty.
        /// </summary>
        private void CustomMap_Tapped(object sender, MR.Gestures.TapEventArgs e) {
            if (CustomMap.IsClustered) {
                return;
            }
            if (e == null || e.Cancelled) {
                return;
            }
            Double2 referencePoint = new Double2(e.Center.X, e.Center.Y) * CustomMap.TileRenderPixelScale();
            if (Callout2D != null || ViewModel.SelectedBuilding != null) {
                ViewModel.SelectedBuilding = null;
                CloseCallout2D();
                return;
            }

            CloseCallout2D();

            CreateCallout2D();

            List<DrawingCalloutItem> items = ViewModel.GetNearestRegistrations(referencePoint, CustomMap.MapToCanvasSpace, CustomMap.ZoomLevel);

            // This search is case-sensitive and checks both Text and Detail, unlike the lowercase
            // text-only match in UpdateRegistrations.
            if (!string.IsNullOrEmpty(signFilter.SearchText) && items.Count > 0) {
                items = items.Where(t => ((t.Text != null && (t.Text.IndexOf(signFilter.SearchText) > -1)) || (t.Detail != null && (t.Detail.IndexOf(signFilter.SearchText) > -1)))).ToList();
            }
            Callout2D.Items = items;
            CustomMap.ShowGPSPosition = items.Count <= 0;
            Callout2D.ShowPrimaryButton = !UserCache.Instance.Settings.NoCreationAccess;
            // Sizes the callout to the map, 60 pixels shorter than its height, and anchors it at
            // the tap point.
            Callout2D.ComputeSize((int)CustomMap.Width, (int)CustomMap.Height - 60, (int)e.Center.X, (int)e.Center.Y,
              Callout2D.HasControls);
            CustomMap?.RequestRefresh();
        }

        /// <summary>
        /// With NoCreationAccess the create button is hidden and its icon and text are empty.
        /// Without a navigation bar the frame gets 20 more top margin. The callout goes into cell
        /// (0,0) of PageGrid, and CustomMap_Tapped later resets ShowGPSPosition from the item
        /// count.
        /// </summary>
        private void CreateCallout2D() {
            Callout2D = new DrawingCallout {
                UsePhantomLabel = false,
                ShowPrimaryButton = !UserCache.Instance.Settings.NoCreationAccess,
                PrimaryButtonIcon = UserCache.Instance.Settings.NoCreationAccess ? "" : "ComposeFAB.png",
                PrimaryButtonText = UserCache.Instance.Settings.NoCreationAccess ? "" : L.T("Create"),
                ShowInfoButton = false,
                PrimaryButtonCommand = new Command(Callout2D_PrimaryClicked)
            };
            Callout2D.ItemSelected += Callout2D_ItemSelected;
            if (!Xamarin.Forms.NavigationPage.GetHasNavigationBar(this)) {
                Callout2D.FrameMargin.Top += 20;
            }

            PageGrid.Children.Add(Callout2D, 0, 0);
            CustomMap.ShowGPSPosition = true;
        }

        /// <summary>
        /// Closes the callout, then snapshots the selected position into gpsPos, or (0,0) when
        /// there is none, before the action sheet awaits. The parameterless creators read that
        /// snapshot, and a cancelled sheet creates nothing.
        /// </summary>
        private async void Callout2D_PrimaryClicked() {
            CloseCallout2D();
            gpsPos = ViewModel.SelectedPosition ?? default(Double2);
            List<string> selections = new List<string>();
            if (UserCache.Instance.Settings.AllowEditPreventiveMaintenance) {
                selections.Add(L.T("Work order"));
                selections.Add(L.T("Ticket"));
            }
            if (UserCache.Instance.Settings.AllowEditBuildingParts) {
                selections.Add(L.T("Asset"));
            }
            string selected =
                await DisplayActionSheet(L.T("Select object type"), L.T("Cancel"), null, selections.ToArray());
            if (selected == L.T("Work order")) {
                AddWorkOrder();
            } else if (selected == L.T("Asset")) {
                AddAsset();
            } else if (selected == L.T("Ticket")) {
                AddTicket();
            }
        }

        /// <summary>
        /// The lot is looked up from gpsPos, so a ticket placed inside a lot opens with that lot
        /// preset. After the page finishes sending, TicketCreated waits for the outbox.
        /// </summary>
        private void AddTicket() {
            WorkOrderMobile workOrder = RpcUtilities.GetEmptyWorkOrder();
            if (gpsPos.X != 0 && gpsPos.Y != 0) {
                workOrder.Latitude = gpsPos.X;
                workOrder.Longitude = gpsPos.Y;
            }
            Lot lot = LotCache.Instance.GetLotFromPoint(gpsPos);
            EditTicketPage editPage = new EditTicketPage(gpsPos, lot);
            editPage.OnSendCompleted += TicketCreated;
            Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(editPage), true);
            Navigation.PopPopupAsyncFixed(true);
        }

        /// <summary>
        /// Two steps: the page's completion event is dropped, then this page listens for the next
        /// Sent event on the ticket outbox.
        /// </summary>
        private void TicketCreated(object sender, EditTicketViewModel eventArgs) {
            ((EditTicketPage)sender).OnSendCompleted -= TicketCreated;
            Outbox<TicketAction>.Instance.Sent += TicketSent;
        }

        /// <summary>
        /// Unsubscribes itself, so only the first Sent event after a creation reloads the signs,
        /// whatever ticket it carries.
        /// </summary>
        private void TicketSent(object sender, TicketAction e) {
            Outbox<TicketAction>.Instance.Sent -= TicketSent;
            UpdateRegistrations();
        }

        /// <summary>
        /// Unlike the overload, this sets no building placement; only the coordinates come from
        /// gpsPos, and only when both are nonzero.
        /// </summary>
        private void AddWorkOrder() {
            WorkOrderMobile workOrder = RpcUtilities.GetEmptyWorkOrder();
            if (gpsPos.X != 0 && gpsPos.Y != 0) {
                workOrder.Latitude = gpsPos.X;
                workOrder.Longitude = gpsPos.Y;
            }
            var workOrderViewModel = new EditWorkOrderViewModel(workOrder, WorkOrderMobileAction.Add);
            EditWorkOrderPage editPage = new EditWorkOrderPage(workOrderViewModel);
            editPage.OnCompleted += WorkOrderCreated;
            Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(editPage), true);
            Navigation.PopPopupAsyncFixed(true);
        }

        /// <summary>
        /// Swaps the page's completion handler for a one-time subscription to the work order
        /// outbox.
        /// </summary>
        private void WorkOrderCreated(object sender, EventArgs eventArgs) {
            ((EditWorkOrderPage)sender).OnCompleted -= WorkOrderCreated;
            Outbox<WorkOrderAction>.Instance.Sent += WorkOrderSent;
        }

        /// <summary>
        /// Unsubscribes itself, so only one reload follows each creation.
        /// </summary>
        private void WorkOrderSent(object sender, WorkOrderAction e) {
            Outbox<WorkOrderAction>.Instance.Sent -= WorkOrderSent;
            UpdateRegistrations();
        }

        /// <summary>
        /// Coordinates are copied only when both components are nonzero, as in the ticket and work
        /// order paths.
        /// </summary>
        private void AddAsset() {
            AssetMobile asset = RpcUtilities.GetNewAsset();
            if (gpsPos.X != 0 && gpsPos.Y != 0) {
                asset.Latitude = gpsPos.X;
                asset.Longitude = gpsPos.Y;
            }
            AddAssetPage addAssetPage = new AddAssetPage(asset, true);
            addAssetPage.AddAssetSent += AssetCreated;
            Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(addAssetPage), true);
            Navigation.PopPopupAsyncFixed(true);
        }

        /// <summary>
        /// Swaps the page's sent handler for a one-time subscription to the asset outbox.
        /// </summary>
        private void AssetCreated(object sender, EventArgs eventArgs) {
            ((AddAssetPage)sender).AddAssetSent -= AssetCreated;
            Outbox<AssetAction>.Instance.Sent += AssetSent;
        }

        /// <summary>
        /// Unsubscribes itself, so only one reload follows each creation.
        /// </summary>
        private void AssetSent(object sender, AssetAction e) {
            Outbox<AssetAction>.Instance.Sent -= AssetSent;
            UpdateRegistrations();
        }

        /// <summary>
        /// TypeID is compared with the object type enum values. Work orders and tickets both open
        /// PMReportPage through a compact item; assets open AssetReportPage. Other types open
        /// nothing, but the callout still closes. Navigation is posted to the main thread.
        /// </summary>
        private void Callout2D_ItemSelected(object sender, DrawingCalloutItem e) {
            if (e.TypeID == (int)CalbedexFmObjectTypeEnum.WorkOrder) {
                WorkOrderCompactItem item = new WorkOrderCompactItem {
                    MasterID = e.ID,
                    ObjectType = (CalbedexFmObjectTypeEnum)e.TypeID,
                    Title = e.Text
                };
                PMReportPage reportPage = new PMReportPage(new PMReportViewModel(item));
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                    Navigation.PushAsyncFixed(reportPage, true);
                });
            } else if (e.TypeID == (int)CalbedexFmObjectTypeEnum.Ticket) {
                WorkOrderCompactItem item = new WorkOrderCompactItem {
                    MasterID = e.ID,
                    ObjectType = (CalbedexFmObjectTypeEnum)e.TypeID,
                    Title = e.Text
                };
                PMReportPage reportPage = new PMReportPage(new PMReportViewModel(item));
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                    Navigation.PushAsyncFixed(reportPage, true);
                });
            } else if (e.TypeID == (int)CalbedexFmObjectTypeEnum.Asset) {
                AssetReportPage assetPage = new AssetReportPage(e.ID, e.Text);
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                    Navigation.PushAsyncFixed(assetPage, true);
                });
            }
            CloseCallout2D();
        }
        /// <summary>
        /// Hides the GPS marker, unsubscribes, removes the callout from the grid, closes it and
        /// drops the reference. It can be called when no callout is open, because each step checks
        /// for null.
        /// </summary>
        private void CloseCallout2D() {
            if (CustomMap != null) {
                CustomMap.ShowGPSPosition = false;
            }
            if (Callout2D != null) {
                Callout2D.ItemSelected -= Callout2D_ItemSelected;
                PageGrid.Children.Remove(Callout2D);
            }

            Callout2D?.Close();
            Callout2D = null;
        }
        /// <summary>
        /// Gives the three top button stacks a margin of 5 on each side, since the added thickness
        /// is zero. With bannerVisible always true, the center stack's width becomes the shorter
        /// screen side; for example, 390 on a 390 by 844 screen.
        /// </summary>
        private void UpdateButtonMargins() {
            Thickness margin = new Thickness(5);
            Thickness safeArea = DependencyServiceFactory.AppUtils.GetSafeAreaInset();
            Size devDimensions = DependencyServiceFactory.AppUtils.GetDeviceDimensions();
            Thickness addY = new Thickness(0, 0, 0, 0);
            margin = margin.Add(addY);
            bool bannerVisible = true;
            double width = devDimensions.Width, height = devDimensions.Height;
            Stack2DTopCenterButtons.Margin = margin;
            Stack2DTopRightButtons.Margin = margin;
            Stack2DTopLeftButtons.Margin = margin;
            // Adjust for banner
            Stack2DTopCenterButtons.WidthRequest = Math.Min(devDimensions.Width, devDimensions.Height) - (bannerVisible ? 0 : 160);
        }
    }
}
