/*
 * Shows a floor drawing as a 2D tile map, with an optional 3D model view beside it or filling the
 * page, and turns taps on either view into callouts that list nearby registrations, show room or
 * element details and start creating work orders, tickets, assets or image registrations. The
 * constructors create the view model and subscribe to its events. The page then reacts: a provider
 * change creates or updates the tile view, a map tap goes through SetMapPosition, and 3D taps and
 * element selection open the 3D callout. ViewModel.Selection is the shared state that carries map
 * and world positions, zoom, camera data and screenshot bytes between the two views. The
 * signFilter field decides which registrations UpdateRegistrations puts on the map. Order matters
 * for 3D: Open3D sets Showing3D before UpdateLayout lazily builds the cube view, and the
 * viewer-ready event must create ElementFilter before UpdateCubeView uses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calbedex.Shared;
using Calbedex.Shared.Algo;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using Calbedex.Shared.Rendering;
using FM.Service;
using FMApp.Assets.ViewModels;
using FMApp.Assets.Views;
using FMApp.Common.Controls;
using FMApp.Common.Helpers;
using FMApp.Common.ViewModels;
using FMApp.Common.Views;
using FMApp.DependencyServices;
using FMApp.PreventiveMaintenance.ViewModels;
using FMApp.PreventiveMaintenance.Views;
using FMApp.Rooms.Views;
using TileEngine.TileProvider;

using Common.Controls;
using Common.DependencyServices;
using Common.Extensions;
using Common.Utilities;
using BIMProxy;
using Common;
using Common.BimEngine;
using static Common.BimEngine.Loader;
using Common.Caching.Synchronization;
using Common.Converters;
using Common.Resources;
using Common.ViewModels;
using Common.Views;

using FM.Assets.Caching;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Rooms.Caching;

using Rg.Plugins.Popup.Pages;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rectangle = Xamarin.Forms.Rectangle;

namespace FMApp.Common.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DrawingPage : ExtendedContentPage
    {
        /// <summary>
        /// Whether MainGrid is wider than tall. MainGrid_SizeChanged compares it with the new shape
        /// to detect a rotation. UpdateLayout recomputes it with &gt;=, so a square grid counts as
        /// horizontal there, while MainGrid_SizeChanged uses &gt; and counts the same grid as
        /// vertical.
        /// </summary>
        private bool IsHorizontalLayout = true;

        SelectFloorPage floorPage;

        /// <summary>
        /// Current registration filter. FilterSelected replaces it, the clear-filter handler resets
        /// it to a new default, and the create actions change its ObjectType. UpdateRegistrations
        /// reads its ObjectType, text form, SearchText and ShowButton result.
        /// </summary>
        private SignFilter signFilter = new SignFilter();
        /// <summary>
        /// Built lazily by CreateCubeView on the first UpdateLayout pass, so it is null until then;
        /// most handlers use null-conditional calls on it for that reason.
        /// </summary>
        private ThreeDView CubeView;
        /// <summary>
        /// Created on the main thread by the first SetProvider call and reused afterwards; it stays
        /// null until that posted action runs.
        /// </summary>
        RoomDrawingTileMapView TileView;
        DrawingPageViewModel ViewModel;

        /// <summary>
        /// Non-null exactly while the 2D callout is on screen. SetMapPosition uses this as a
        /// toggle: a tap while it is open only closes it.
        /// </summary>
        private DrawingCallout Callout2D;
        /// <summary>
        /// Marker image under the 2D callout. SetCalloutSpot creates it through a ref argument on
        /// first use; after that it is hidden and moved, not removed.
        /// </summary>
        private Image CalloutSpot2D;

        /// <summary>
        /// Same pairing as the 2D fields, for taps on the 3D view: the callout is recreated on each
        /// tap and the spot image is kept and reused.
        /// </summary>
        private DrawingCallout Callout3D;
        private Image CalloutSpot3D;
        /// <summary>
        /// Created once, in CreateElementFilter, against the cube view's engine and sized by
        /// FreeModelData.MaxID. It holds the hidden (peeled) elements and the one marked element.
        /// </summary>
        private ElementFilter ElementFilter;

        private global::Common.Overlay.PolygonOverlayElement selectedRoom;
        private List<RoomPolygonMesh> roomPolygons;
        private List<global::Common.Overlay.OverlayElementBase> roomOverlayElements;
        bool ready = false;

        /// <summary>
        /// Drives preparation of the 3D model. It is configured in SetupFreeViewerHandler, started
        /// by OpenFree3D or by choosing a 3D filter while 3D is hidden, and dropped in DisposePage.
        /// </summary>
        private Helpers.FreeViewerHandler FreeViewerHandler;
        /// <summary>
        /// Set to true when the viewer-ready event arrives while 3D is showing.
        /// ViewModel_ProviderChanged checks it before passing the cut state to the cube view.
        /// </summary>
        private bool IsFreeViewerReady;

        /// <summary>
        /// Callbacks waiting for the screenshots requested by TakeScreenshots. Every enqueue and
        /// drain is done under a lock on this queue. The screenshot handlers drain it once both
        /// needed images are present.
        /// </summary>
        private Queue<Action> screenShotQueue = new Queue<Action>();

        /// <summary>
        /// Set from the last 3D element selection when that element has an asset;
        /// CubeView_ElementSelected clears it before each lookup result is applied.
        /// </summary>
        AssetMobile selectedAsset;
        BIMElement selectedBimElement;
        /// <summary>
        /// These five fields snapshot the placement at the moment a create option is chosen in the
        /// 2D callout. The Add methods read them after the action sheet has closed.
        /// </summary>
        private int selectedFloorMasterID;
        private int selectedBuildingMasterID;
        private int selectedDrawingMasterID;
        private int selectedRoomMasterID;
        /// <summary>
        /// Map point for new 2D objects; it falls back to (0,0) when the tile view has no selected
        /// position. The Add methods copy it only when both X and Y are non-zero.
        /// </summary>
        private Double2 MapPos;

        /// <summary>
        /// Makes OnAppearing open the drawing selection at most once when the page has no
        /// selection.
        /// </summary>
        private bool forcedSelection;
        private bool selectingBuilding;
        /// <summary>
        /// Chooses between a modal pop and a normal pop when the back button is pressed.
        /// </summary>
        private bool IsModal;

        /// <summary>
        /// Activity popup shown while the room cache reloads; RoomsUpdated completes and closes it.
        /// </summary>
        PopupUpdateRoomsViewModel roomActivityPopupPageViewModel;
        ActivityPopupPage roomActivityPopupPage;

        /// <summary>
        /// Activity popup shown while OpenFloorSelection fetches the drawing hierarchy.
        /// </summary>
        PopupDrawingSelectionViewModel drawingSelectionActivityPopupPageViewModel;
        ActivityPopupPage drawingSelectionActivityPopupPage;

        /// <summary>
        /// Re-entry guard for ViewModel_FilterClicked; FilterSelected resets it once a filter is
        /// chosen.
        /// </summary>
        private bool filterClicked;

        /// <summary>
        /// Replaced on every DisposeGPUBuffers call and completed by CubeView_GPUBuffersDisposed.
        /// </summary>
        TaskCompletionSource<bool> disposeGPUTcs;

        /// <param name="selection">
        /// The selection of building and floor to open into.
        /// Pass null to let the viewer suggest a selection.
        /// </param>
        /// <param name="mode">
        /// 	If <see cref="T:Common.ViewModels.Mode.ViewRegistrations"/> is supplied then
        /// 	the viewer will default to registrations.
        /// 	If <see cref="T:Common.ViewModels.Mode.ViewLocation"/> is supplied
        /// 	then the viewer will default showing location.
        /// </param>
        /// <param name="isModal"></param>
        /// <param name="open3DOnReady"></param>
        public DrawingPage(
			BimSelection selection = null,
            Common.ViewModels.Mode mode = Common.ViewModels.Mode.ViewRegistrations,
            bool isModal = false,
            bool open3DOnReady = false)
            : this()
        {
            // The parameterless constructor has already run through this(), so ViewModel exists
            // and its handlers are attached.
            ViewModel.Mode = mode;

            // With no selection passed, the view model keeps its own default Selection.
            if (selection != null)
            {
                ViewModel.Selection = selection;
            }

            // Reads Selection.Building and SelectedFloor directly, so it expects the view model to
            // hold a selection by this point. A building with a positive BIM base ID and at least
            // one drawing on the floor opens that floor's first drawing.
            if (ViewModel.Selection.Building.BIM_BuildingBaseID > 0
                && ViewModel.SelectedFloor.DrawingMasterIds.Any())
            {
                ViewModel.SetDrawing(ViewModel.SelectedFloor.DrawingMasterIds.First());
            }

            // 3D opens on its own only when showing a location that already carries a 3D world
            // position. For example, ViewLocation with WorldPosition set gives true, and
            // ViewRegistrations gives false.
            ViewModel.Open3DOnReady = (
	            mode == Common.ViewModels.Mode.ViewLocation &&
	            selection.WorldPosition != null
            );

            IsModal = isModal;
        }

        public DrawingPage()
        {
            // The view model is created before InitializeComponent and before the subscriptions
            // below, all of which dereference it.
            ViewModel = new DrawingPageViewModel();
            this.SetViewModel(ViewModel);

            InitializeComponent();

            // Every later behaviour of the page starts from one of these view model events; each
            // handler is defined below.
            ViewModel.DrawingSelectionClicked += ViewModel_DrawingSelectionClicked;
            ViewModel.FilterClicked += ViewModel_FilterClicked;
            ViewModel.RegistrationsUpdated += ViewModel_RegistrationsUpdated;
            ViewModel.ProviderChanged += ViewModel_ProviderChanged;
            ViewModel.UpdatingRooms += ViewModel_UpdatingRooms;

            ViewModel.RetryClicked += ViewModel_Retry;
            ViewModel.AugmentedRealityClicked += ViewModel_AugmentedRealityClicked;

            ViewModel.FreeViewerReady += ViewModel_FreeViewerReady;
            ViewModel.Opening3D += ViewModel_Opening3D;
            ViewModel.Closing3D += ViewModel_Closing3D;
            ViewModel.ToggledFullScreen += ViewModel_ToggledFullScreen;
            ViewModel.RemoveCutGizmo += ViewModel_RemoveCutGizmo;
            ViewModel.LoadFreeViewerFailed += ViewModel_LoadFreeViewerFailed;
            ViewModel.MoreClicked += CheckAsset;
            ViewModel.Filter3DClicked += ViewModel_Filter3DClicked;

            ViewModel.RoomsChanged += ViewModel_RoomsChanged;
            ViewModel.ClearFilterClicked += ViewModel_ClearFilterClicked;

            // Size changes recompute the 2D/3D split and close callouts when the orientation
            // flips.
            MainGrid.SizeChanged += MainGrid_SizeChanged;

            Expand3DButton.SetPadding(0);

            // The handler's events must be wired before any 3D opening can start a download.
            SetupFreeViewerHandler();


            // Runs on a thread-pool task that is not awaited, so the constructor doesn't wait on
            // the outbox.
            Task.Run(() => Outbox<ImageRegistrationAction>.Instance.Fire(true));

            // CreateCallout2D reads this flag and adds 20 to the callout's top margin when there
            // is no navigation bar.
            NavigationPage.SetHasNavigationBar(this, false);
        }

        private void ViewModel_ClearFilterClicked(object sender, EventArgs e)
        {
            // Posted to the main thread because it changes bound properties and the map. A fresh
            // default filter replaces the old one instead of clearing its fields.
            Device.BeginInvokeOnMainThread(() =>
            {
                signFilter = new SignFilter();
                ViewModel.ShowFilterBar = false;
                UpdateRegistrations();
            });
        }

        private void ViewModel_RoomsChanged(object sender, GetRoomPolygonMeshResult rooms)
        {
            // Keeps the polygons and hands them to the tile view together with the selected room
            // ID, so the room highlight survives the new room set. It assumes TileView already
            // exists.
            roomPolygons = rooms.roomPolygons;
            TileView.SetRooms(roomPolygons, ViewModel.SelectedRoomMasterID);
            TileView.RequestRefresh();
        }

        private void ViewModel_Retry(object sender, EventArgs e)
        {
        }

        private void ViewModel_UpdatingRooms(object sender, EventArgs e)
        {
            // Starts a cache reload and then subscribes RoomsUpdated, which removes itself, so
            // each call handles one cache change. SetMapPosition also calls this directly when a
            // tapped room is missing from the cache.
            FM.Rooms.Caching.RoomReportCache.Instance.Update(forceReload: false, alwaysUpdate: true);
            FM.Rooms.Caching.RoomReportCache.Instance.CacheChanged += RoomsUpdated;
            roomActivityPopupPageViewModel = new PopupUpdateRoomsViewModel();
            roomActivityPopupPage = new ActivityPopupPage(roomActivityPopupPageViewModel);
            Navigation.PushPopupAsyncFixed(roomActivityPopupPage);
        }

        private void RoomsUpdated(object sender, EventArgs e)
        {
            // Unsubscribes first so that later cache changes don't reopen this path.
            FM.Rooms.Caching.RoomReportCache.Instance.CacheChanged -= RoomsUpdated;

            // Popup work is posted to the main thread because the cache may raise this event from
            // another thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                roomActivityPopupPageViewModel.Completed();
                await Navigation.PopAllPopupAsyncFixed(true);
            });

            // When the 2D callout is open, its title is refreshed from the reloaded cache. The
            // number is trimmed and an empty string becomes the placeholder; a null number stays
            // null, because only "" is replaced.
            if (Callout2D?.IsVisible ?? false)
            {
                var room = RoomReportCache.Instance.GetRoom(ViewModel.SelectedRoomMasterID.Value);
                var roomNumber = room.RoomNumber?.Trim();
                this.Callout2D.TitleText =
                    roomNumber == "" ? $"< {"No room number".T()} >" : roomNumber;
                this.Callout2D.SubtitleText = room.Name?.Trim() ?? "";
                Callout2D.ShowInfoButton = (room != null);
            }
        }

        private void ViewModel_ProviderChanged(object sender, TileProviderBase provider)
        {
            // A provider change means a new drawing, so any active cut is turned off. The cube
            // view is only told about it once the free viewer is ready.
            ViewModel.IsCutting = false;

            if (IsFreeViewerReady)
            {
                CubeView?.CutAtSelection(ViewModel.IsCutting);
            }

            // SetProvider posts its work to the main thread, so UpdateRegistrations may run before
            // the tile view exists; it uses null-conditional calls on it.
            SetProvider(provider);
            UpdateRegistrations();
        }

        private void ViewModel_DrawingSelectionClicked(object sender, Point anchorPosition)
        {
            // Closes any open callout before switching drawings.
            CloseCallout2D();
            OpenFloorSelection(ViewModel.SelectedBuilding);
        }

        private void ViewModel_FreeViewerReady(object sender, EventArgs e)
        {
            // Ignored when 3D was closed before the model finished loading.
            if (ViewModel.Showing3D)
            {
                IsFreeViewerReady = true;

                // The filter must exist before UpdateCubeView, which adds hidden and marked
                // elements to it. It uses FreeModelData, so the model data is needed at this
                // point.
                CreateElementFilter(ViewModel.ViewFilterID);

                // The scene is keyed by the building's BIM base ID together with the loaded model
                // data.
                CubeView.SetScene(ViewModel.SelectedBuilding.BIM_BuildingBaseID, ViewModel.FreeModelData);
                CubeView.FreeMode = true;

                UpdateCubeView();
            }
        }

        private void ViewModel_LoadFreeViewerFailed(object sender, EventArgs e)
        {
            // The alert is awaited, so 3D closes only after the user dismisses it.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await DisplayAlert(
	                "Download failed".T(),
	                "An error occured while downloading drawing models. Please try again.".T(),
	                "OK".T()
	            );

                Close3D();
            });
        }

        private void CheckAsset(object sender, EventArgs eventArgs)
        {
            WS.S.BeginCheckBIMElementID(8599, 246,(Exception e, System.Xml.Linq.XElement x) =>
            {

            },(BIMCheckResult r) =>
            {
                var functionLocation = r?.AssetReport.Asset; 
            });    
        }

        /// <summary>
        /// Fetches the building's drawing hierarchy from the service while an activity popup is
        /// shown, then pushes a tree page preselected to the current drawing. The user's choice
        /// returns through DrawingSelected.
        /// </summary>
        private async void OpenFloorSelection(FM.Service.BuildingInfo building)
        {
            if (building == null)
            {
                return;
            }

            ViewModel.SelectedBuilding = building;

            // The local floor cache is only used to refuse buildings with no floors; the tree
            // itself comes from the service call below.
            var floors = UserCache.Instance.FloorCache.GetFloorsForBuilding(building.MasterID).ToList();

            if (floors.Count == 0)
            {
                await DisplayAlert(
	                "No floor plans".T(),
	                "The selected building does not have any floor plans.".T(),
	                "OK".T()
	            );

                return;
            }

            // Detaches any earlier floor page handlers so that an old page cannot change the
            // selection.
            RemoveFloorPageEventHandlers();

            List<DrawingHierarchyItem> hierarchy = null;
            try
            {
	            drawingSelectionActivityPopupPageViewModel = new PopupDrawingSelectionViewModel();
	            drawingSelectionActivityPopupPage = new ActivityPopupPage(drawingSelectionActivityPopupPageViewModel);
	            await Navigation.PushPopupAsyncFixed(drawingSelectionActivityPopupPage);
                hierarchy = await WS.S.GetDrawingHierarchyForBuildingAsync(building.MasterID);
                drawingSelectionActivityPopupPageViewModel.Completed();
                // Pops every popup, not just this activity popup.
                await Navigation.PopAllPopupAsyncFixed(true);
            }
            catch (Exception e)
            {
                // On any failure the popup is removed before the alert, and the method returns
                // without opening the tree.
                await Navigation.PopAllPopupAsyncFixed(true);
                await DisplayAlert("Error".T(), e.Message.GetErrorText(), "OK".T());
                return;
            }

            var drawingHierarchy = GetDrawingItemsRec(hierarchy);
            // The current DrawingMasterID is passed so the tree can mark the drawing that is open
            // now.
            var selectionTreePage = new DrawingSelectionTreePage(DrawingSelectionMode.FM, drawingHierarchy,ViewModel.DrawingMasterID, null);
            selectionTreePage.DrawingItemSelected += DrawingSelected;

            await Navigation.PushAsyncFixed(selectionTreePage);
        }


        /// <summary>
        /// Copies the service hierarchy into tree items, depth first. Null input gives an empty
        /// list, and leaves get an empty Children list rather than null. For example, a building
        /// node with two floor children gives one item whose Children holds two items, each with
        /// empty Children. Type is converted between the two enums by numeric value.
        /// </summary>
        private List<HierarchicalDrawingItem> GetDrawingItemsRec(List<DrawingHierarchyItem> hierarchy)
        {
            var resultList = new List<HierarchicalDrawingItem>();
            if (hierarchy != null)
            {

                foreach (var hi in hierarchy)
                {
                    var item = new HierarchicalDrawingItem()
                    {
                        BuildingBaseID = hi.BuildingBaseID,
                        DrawingID = hi.DrawingID,
                        Header = hi.Header,
                        Label = hi.Label,
                        LevelExternalID = hi.LevelExternalID,
                        Type = (DrawingHierarchyType)hi.Type
                    };

                    if (hi.Children != null && hi.Children.Count > 0)
                    {
                        item.Children = GetDrawingItemsRec(hi.Children);
                    }
                    else
                    {
                        item.Children = new List<HierarchicalDrawingItem>();
                    }

                    resultList.Add(item);
                }


            }
            return resultList;
        }

        void DrawingSelected(object sender, HierarchicalDrawingItem hierarchicalDrawingItem)
        {


            // Finds the cached floor whose drawing list contains the chosen drawing.
            // FirstOrDefault gives null when no cached floor lists it, and that null is stored in
            // the selection.
            var floor = UserCache.Instance.FloorCache.GetFloorsForBuilding(ViewModel.SelectedBuilding.MasterID).FirstOrDefault(
                                                    f => f.DrawingMasterIds.Contains(hierarchicalDrawingItem.DrawingID)
                                    );
            ViewModel.Selection.Floor = floor;
            ViewModel.SetDrawing(hierarchicalDrawingItem.DrawingID);
            
            // Pops the tree page after the drawing has been set.
            Navigation.PopAsyncFixed(true);
        }

        private void FloorPage_BackgroundClicked(object sender, EventArgs e)
        {
            RemoveFloorPageEventHandlers();
        }

        private async void FloorPage_FloorSelected(object sender, FloorInfo floor)
        {
            // Detaches the handlers first so the floor page can't fire twice.
            RemoveFloorPageEventHandlers();
            selectingBuilding = false;

            await Navigation.PopPopupAsyncFixed(true);

            try
            {
                // Uses the floor's first drawing ID, or 0 if it has none. If the call throws, the
                // current selection is left as it was.
                var drawingInfo = await WS.S.GetDrawingInfoAsync(floor.DrawingMasterIds.FirstOrDefault());
                ViewModel.Selection = BimSelection.From(ViewModel.SelectedBuilding, floor, drawingInfo);
            }
            catch (Exception ex)
            {

            }
        }

        private void SetProvider(TileProviderBase provider)
        {
            // The first call builds the tile view; later calls only swap its provider and
            // selection. Both paths run on the main thread and end with SetTileIsReady.
            if (TileView == null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    TileView = new RoomDrawingTileMapView
                    {
                        TileProvider = provider,
                        Selection = ViewModel.Selection
                    };

                    // The map is hidden while the view model shows its status label, through a
                    // negating converter.
                    TileView.SetBinding(IsVisibleProperty, "ShowStatusLabel", BindingMode.OneWay, new NegateBooleanConverter());

                    TileView.Tapped += TileView_Tapped;
                    TileView.OtherThanTappedDetected += TileView_OtherGestureDetected;
                    TileView.ScreenshotTaken += TileView_ScreenshotTaken;
                    // One-shot handler that reapplies the zoom after the first real layout.
                    TileView.SizeChanged += TileView_SizeChanged;
                    // Spans two columns and two rows of Grid2D, then is lowered beneath the
                    // buttons that share the grid.
                    Grid2D.Children.Add(TileView, 0, 2, 0, 2);

                    global::Common.Utilities.Utilities.LowerChild(Grid2D, TileView);

                    SetupTileViewPosition();
                    ViewModel.SetTileIsReady();
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    TileView.TileProvider = provider;
                    TileView.Selection = ViewModel.Selection;

                    SetupTileViewPosition();
                    ViewModel.SetTileIsReady();
                });
            }
        }

        private void SetupTileViewPosition()
        {
            // Center takes precedence over MapPosition; with neither set, the tile view keeps its
            // current center.
            if (ViewModel.Selection.Center != null)
            {
                TileView.Center = ViewModel.Selection.Center.Value;
            }
            else if (ViewModel.Selection.MapPosition != null)
            {
                TileView.Center = ViewModel.Selection.MapPosition.Value;
            }

            SetZoomLevel();

            // Marker choice: in ViewLocation with a located selection, an FMLocation marker is
            // shown. For 3D-located selections it uses ClickPosition, which falls back to
            // MapPosition in TileViewShowSpot when null. ScreenCapture skips that marker and shows
            // the 3D selector only while 3D is showing.
            if (ViewModel.Mode == Common.ViewModels.Mode.ViewLocation || ViewModel.Mode == Common.ViewModels.Mode.ScreenCapture)
            {
                if (ViewModel.Selection.MapPosition != null &&
                	ViewModel.Selection.LocationType != LocationType.None &&
                	ViewModel.Mode != Common.ViewModels.Mode.ScreenCapture)
                {
                    var clickPos = (ViewModel.Selection.LocationType ==
                                    LocationType.Location3D
                        ? ViewModel.Selection.ClickPosition
                        : null);

                    TileViewShowSpot(ResourceManager.Type.FMLocation, mapPosition: clickPos);
                }
                else if (ViewModel.Selection.MapPosition != null && ViewModel.Showing3D)
                {
                    TileViewShowSpot(ResourceManager.Type.Point3DSelector);
                }
            }
            else if (ViewModel.Mode == Common.ViewModels.Mode.SelectLocation)
            {
                if (ViewModel.Selection.MapPosition != null &&
                	ViewModel.Selection.LocationType != LocationType.None)
                {
                    TileViewShowSpot(ResourceManager.Type.FMLocation);
                }
            }
        }

        private void TileView_SizeChanged(object sender, EventArgs e)
        {
            // Detaches itself so it runs only once. SetZoomLevel already stored a zoom in the
            // selection during setup, so this call reapplies that stored value.
            TileView.SizeChanged -= TileView_SizeChanged;
            SetZoomLevel();
        }

        /// <summary>
        /// A stored zoom wins. Otherwise the tile view's default is computed and written back to
        /// the selection, so later calls and revisits reuse it.
        /// </summary>
        private void SetZoomLevel()
        {
            if (ViewModel.Selection.ZoomLevel != null)
            {
                TileView.ZoomLevel = ViewModel.Selection.ZoomLevel.Value;
            }
            else
            {
	            var zoomLevel = TileView.DefaultZoomLevel();
                ViewModel.Selection.ZoomLevel = zoomLevel;
                TileView.ZoomLevel = zoomLevel;
            }
        }

        private void RemoveFloorPageEventHandlers()
        {
            if (floorPage != null)
            {
                floorPage.FloorSelected -= FloorPage_FloorSelected;
                floorPage.BackgroundClicked -= FloorPage_BackgroundClicked;
            }
        }

        /// <summary>
        /// The flag is set before the await, so a second tap during the push returns at once. The
        /// filter page is wrapped in its own navigation page and pushed modally.
        /// </summary>
        private async void ViewModel_FilterClicked(object sender, EventArgs e)
        {
            if (filterClicked)
            {
                return;
            }
            else
            {
                filterClicked = true;
            }

            var page = new SignFilterMainPage(signFilter);
            page.SignFilterSelected += FilterSelected;

            await Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(page));
        }

        private void FilterSelected(object sender, SignFilter e)
        {
            // Runs on the main thread. It pops the modal, clears the guard, closes the callout
            // because its list came from the old filter, and redraws the map signs.
            Device.BeginInvokeOnMainThread(() =>
            {
                signFilter = e;
                Navigation.PopModalAsyncFixed(true);
                filterClicked = false;
                CloseCallout2D();
                UpdateRegistrations();
            });
        }

        private void TileView_Tapped(object sender, MR.Gestures.TapEventArgs e)
        {
            // Cancelled taps, null arguments and a NaN center are ignored.
            if (e == null || e.Cancelled || Double.IsNaN(e.Center.X))
            {
	            return;
            }

            var mapPosition = TileView.PixelToMapSpace(e.Center);

            SetMapPosition(mapPosition);
        }

        private void SetMapPosition(Double2 mapPosition)
        {
            // coord is the canvas position. tilePos divides by the render scale and point
            // multiplies it back. For example, coord (300,150) with scale 2 gives tilePos (150,75)
            // and point (300,150). tilePos places the callout and spot, and point is used for the
            // registration lookup.
            var coord = TileView.MapToCanvasSpace(mapPosition);
            var tilePos = new Double2(coord.X / TileView.TileRenderPixelScale(), coord.Y / TileView.TileRenderPixelScale());
            var point = new Double2(tilePos.X, tilePos.Y) * TileView.TileRenderPixelScale();

            // Stores the current zoom so the same view is restored later.
            ViewModel.Selection.ZoomLevel = TileView.ZoomLevel;
            ViewModel.SetMapPosition(mapPosition);

            // Every map tap closes the 3D callout, whichever view is active.
            CloseCallout3D();

            // While 3D shows, a tap only moves the 3D target: it moves the selector spot, moves
            // the camera through UpdateCubeView, and shows no 2D callout.
            if (ViewModel.Showing3D)
            {
                TileViewShowSpot(ResourceManager.Type.Point3DSelector);
                UpdateCubeView();

                TileView.DeselectRoom();
            }
            else
            {
                // A tap while the 2D callout is open only dismisses it.
                if (Callout2D != null)
                {
                    CloseCallout2D();
                    TileView.DeselectRoom();
                }
                else
                {
                    CloseCallout2D();
                    CreateCallout2D();

                    var registrations = ViewModel.GetNearestRegistrations(point, TileView.MapToCanvasSpace, TileView.ZoomLevel);

                    // Filter by signs by name
                    if (!String.IsNullOrEmpty(signFilter.SearchText) && registrations.Count > 0)
                    {
                        // This match is case sensitive and checks Text or Detail.
                        // UpdateRegistrations lowercases both sides instead. For example, search
                        // "pump" here misses "Pump A" but matches it there.
                        registrations = registrations.Where(t => (t.Text != null && t.Text.IndexOf(signFilter.SearchText) > -1) || (t.Detail != null && t.Detail.IndexOf(signFilter.SearchText) > -1)).ToList();
                    }

                    Callout2D.Items = registrations;

                    // Finds the room polygon under the tapped map point and makes it the selected
                    // room.
                    var newRoomMasterID = TileView.SelectedRoomFromMapPosition(mapPosition);
                    ViewModel.SelectedRoomMasterID = newRoomMasterID;

                    // Updates the cache's placement with the current building and floor before the
                    // room is looked up.
                    FM.Rooms.Caching.RoomReportCache.Instance.UpdatePlacement(ViewModel.SelectedBuilding.MasterID, ViewModel.SelectedFloor.MasterID);

                    // A null room ID is looked up as 0.
                    var room = FM.Rooms.Caching.RoomReportCache.Instance.GetRoom(newRoomMasterID ?? 0);

                    if (room == null)
                    {
                        // When the map knows a room that the cache lacks, a room reload with its
                        // popup starts and the callout closes. The return skips the rest of the
                        // setup. A null or 0 ID leaves the callout open with no title.
                        if (newRoomMasterID > 0)
                        {
                            ViewModel_UpdatingRooms(null, null);
                            CloseCallout2D();
                            return;
                        }
                    }
                    else
                    {
                        var roomNumber = room.RoomNumber?.Trim();
                        this.Callout2D.TitleText =
                            roomNumber == "" ? $"< {"No room number".T()} >" : roomNumber;
                        this.Callout2D.SubtitleText = room.Name?.Trim() ?? "";
                    }

                    Callout2D.ShowInfoButton = (room != null);

                    // && binds tighter than ||. The button shows when the user has creation
                    // access, the mode is ViewRegistrations and creation is allowed, or when the
                    // mode is SelectLocation, whatever the access.
                    this.Callout2D.ShowPrimaryButton =
                        !UserCache.Instance.Settings.NoCreationAccess && this.ViewModel.Mode == Common.ViewModels.Mode.ViewRegistrations &&
                        ViewModel.CanCreateRegistrations ||
                        ViewModel.Mode == Common.ViewModels.Mode.SelectLocation;

                    // Sized in tile view space, with 60 taken off the height. The anchor is the
                    // tap divided by the render scale, which is tilePos.
                    this.Callout2D.ComputeSize((int)TileView.Width, (int)TileView.Height - 60,
                        (int)(point.X / TileView.TileRenderPixelScale()), (int)(point.Y / TileView.TileRenderPixelScale()),
                        this.Callout2D.HasControls);

                    // SetCalloutSpot subtracts 10 on each axis to center its 20-unit image on
                    // tilePos.
                    SetCalloutSpot(ref CalloutSpot2D, Callout2D.HasControls, new Point(tilePos.X, tilePos.Y));

                    TileView?.RequestRefresh();

                    Callout2D.TitleIcon = "Info.png";
                }
            }
        }

        private void TileView_OtherGestureDetected(object sender, EventArgs e)
        {
            // Any pan or pinch dismisses the 2D callout and the room highlight.
            Device.BeginInvokeOnMainThread(() =>
            {
                CloseCallout2D();
                TileView.DeselectRoom();
            });
        }

        private void TileViewShowSpot(ResourceManager.Type type, Double2? mapoffset = null, Double2? mapPosition = null)
        {
            // The 3D selector is only drawn while 3D shows, and no spot is drawn in full screen.
            if (type == ResourceManager.Type.Point3DSelector && !ViewModel.Showing3D)
            {
                return;
            }

            if (ViewModel.ShowingFullScreen)
            {
                return;
            }

            // The spot's heading follows the 3D camera through the selection's mapping. It is 0
            // with no cube view or no mapping.
            var heading = CubeView != null
                ? (float)(ViewModel.Selection.Mapping?.To2DHeading(CubeView.CameraDirection) ?? 0d)
                : 0f;

            // Nothing is drawn without Selection.MapPosition, even when an explicit mapPosition is
            // passed.
            if (ViewModel.Selection.MapPosition != null)
            {
                TileView?.ShowSpot(mapPosition ?? ViewModel.Selection.MapPosition.Value, type, heading);

                // Shifts the map center by the offset so the map follows the camera. For example,
                // moving from (10,5) to (12,5) adds (2,0).
                if (mapoffset != null)
                {
                    TileView.Center += mapoffset.Value;
                }

                TileView?.DeselectRoom();
            }
        }


        private void CreateCallout2D()
        {
            // Without creation access, the primary button is hidden and gets no icon, text or
            // command.
            this.Callout2D = new DrawingCallout
            {
                UsePhantomLabel = false,
                ShowPrimaryButton = !UserCache.Instance.Settings.NoCreationAccess,
                PrimaryButtonIcon = UserCache.Instance.Settings.NoCreationAccess ? "": "ComposeFAB.png",
                PrimaryButtonText = UserCache.Instance.Settings.NoCreationAccess ? "" : "Create".T(),
                PrimaryButtonCommand = UserCache.Instance.Settings.NoCreationAccess ? null : new Command(Callout2D_PrimaryClicked),
                TitleCommand = new Command(Callout2D_InfoClicked)
            };

            // The 3D button appears only when the view model asks for it.
            if (ViewModel.Show3DButtonPopover)
            {
                Callout2D.Add(DrawingUtilities.Create3DButton(() => ViewModel.Open3DHandler()));
            }

            Callout2D.ItemSelected += Callout2D_ItemSelected;

            // Adds 20 to the top margin when the page has no navigation bar.
            if (!NavigationPage.GetHasNavigationBar(this))
            {
                Callout2D.FrameMargin.Top += 20;
            }

            // Overlays PageGrid cell (0,0) above the map.
            PageGrid.Children.Add(Callout2D, 0, 0);
        }

        private async void Callout2D_PrimaryClicked()
        {

            // Read before the action sheet opens, and stored in MapPos afterwards.
            Double2? position = TileView.SelectedPosition;

            var actionSheetOptions = new List<string>();

            // Options depend on permissions: PM editing adds Work order and Ticket, and
            // building-part editing adds Asset and Image registration. With neither, only Cancel
            // is offered.
            if (UserCache.Instance.Settings.AllowEditPreventiveMaintenance)
            {
                actionSheetOptions.Add("Work order".T());
                actionSheetOptions.Add("Ticket".T());
            }

            if (UserCache.Instance.Settings.AllowEditBuildingParts)
            {
                actionSheetOptions.Add("Asset".T());
                actionSheetOptions.Add("Image registration".T());
            }

            var result = await DisplayActionSheet("Select object type".T(), "Cancel".T(), null, actionSheetOptions.ToArray());

            // The placement snapshot is taken after the sheet closes, whatever the user picked.
            selectedFloorMasterID = ViewModel.SelectedFloor.MasterID;
            selectedBuildingMasterID = ViewModel.SelectedBuilding.MasterID;
            selectedDrawingMasterID = ViewModel.DrawingMasterID;
            // -1 stands for no room; the Add methods only use room IDs above 0.
            selectedRoomMasterID = ViewModel.SelectedRoomMasterID ?? -1;
            MapPos = position ?? new Double2();

            if (result == "Work order".T())
            {
                AddWorkOrder();
                // Switching the filter's object type makes the map show the layer of the type just
                // created. Image registration leaves the filter as it is.
                signFilter.ObjectType = CalbedexFmObjectTypeEnum.WorkOrder;
            }
            else if (result == "Asset".T())
            {
                AddAsset();
                signFilter.ObjectType = CalbedexFmObjectTypeEnum.Asset;
            }
            else if (result == "Image registration".T())
            {
                AddImageRegistration();
            }
            else if (result == "Ticket".T())
            {
                AddTicket();
                signFilter.ObjectType = CalbedexFmObjectTypeEnum.QualityInspection;
            }

            // Runs on cancel too, which also closes the callout.
            UpdateRegistrations();
        }

        /// <summary>
        /// Builds placement data from the snapshot. The building name comes from the building
        /// cache, and a room name is added only for an ID above 0.
        /// </summary>
        private PlacementResponse GetPlacementResponse()
        {
            var placement = new PlacementResponse();
            placement.BuildingName = BuildingCache.Instance.GetBuilding(selectedBuildingMasterID).Name;
            placement.BuildingMasterID = selectedBuildingMasterID;
            
            placement.RoomMasterID = selectedRoomMasterID;
            if (selectedRoomMasterID > 0)
            {
				placement.RoomName = RoomReportCache.Instance.GetRoom(selectedRoomMasterID).Name;
            }

            return placement;
        }

        private void AddTicket()
        {
            var ticket = FM.Service.RpcUtilities.GetEmptyTicket();

            // Both coordinates must be non-zero; (0, 12.5) is not copied.
            if (MapPos.X != 0 && MapPos.Y != 0)
            {
                ticket.MapX = MapPos.X;
                ticket.MapY = MapPos.Y;
            }

            if (selectedRoomMasterID > 0)
            {
                ticket.RelatedRoomMasterID = selectedRoomMasterID;
            }

            ticket.FloorMasterID = selectedFloorMasterID;
            ticket.DrawingMasterID = selectedDrawingMasterID;
            ticket.RelatedBuildingMasterID = ViewModel.SelectedBuilding.MasterID;

            var page = new FM.Common.Views.EditTicketPage(ticket);
            page.OnSendCompleted += TicketCreated;
            // Pushes the edit page modally and then pops the topmost popup.
            Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(page));
            Navigation.PopPopupAsyncFixed();
        }

        private void TicketCreated(object sender, FM.Common.ViewModels.EditTicketViewModel editTicketViewModel)
        {
            // Refreshes once on completion, then detaches from the page and waits for the outbox
            // to send the ticket for a second refresh.
            UpdateRegistrations();

            (sender as FM.Common.Views.EditTicketPage).OnSendCompleted -= TicketCreated;
            Outbox<TicketAction>.Instance.Sent += TicketSent;
        }

        private void TicketSent(object sender, TicketAction e)
        {
            // Detaches itself so that each creation refreshes the map once on send.
            Outbox<TicketAction>.Instance.Sent -= TicketSent;
            UpdateRegistrations();
        }

        private void AddWorkOrder()
        {
            var wo = FM.Service.RpcUtilities.GetEmptyWorkOrder();

            // Same rule as tickets: both coordinates must be non-zero.
            if (MapPos.X != 0 && MapPos.Y != 0)
            {
                wo.MapX = MapPos.X;
                wo.MapY = MapPos.Y;
            }

            wo.FloorMasterID = selectedFloorMasterID;
            wo.DrawingMasterID = selectedDrawingMasterID;

            var viewmodel = new EditWorkOrderViewModel(wo, WorkOrderMobileAction.Insert);
            // Unlike tickets, work orders get room and building through GetPlacementResponse.
            viewmodel.SetPlacement(GetPlacementResponse());
            var page = new EditWorkOrderPage(viewmodel);
            page.OnCompleted += WorkOrderCreated;
            Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(page));
            Navigation.PopPopupAsyncFixed();
        }

        private void WorkOrderCreated(object sender, EventArgs eventArgs)
        {
            // Same two-stage refresh as tickets: now, and again when the outbox sends the work
            // order.
            UpdateRegistrations();

            (sender as EditWorkOrderPage).OnCompleted -= WorkOrderCreated;
            Outbox<WorkOrderAction>.Instance.Sent += WorkOrderSent;
        }

        private void WorkOrderSent(object sender, WorkOrderAction e)
        {
            // Detaches itself so each creation refreshes the map once on send.
            Outbox<WorkOrderAction>.Instance.Sent -= WorkOrderSent;
            UpdateRegistrations();
        }

        /// <summary>
        /// Links the new asset to the snapshot's building, floor and room, when a room above 0 was
        /// hit. Coordinates are copied only when both are non-zero.
        /// </summary>
        private void AddAsset()
        {
            var asset = FM.Service.RpcUtilities.GetNewAsset();
            asset.RelatedBuildingMasterID = selectedBuildingMasterID;
            asset.RelatedFloorMasterID = selectedFloorMasterID;

            if (selectedRoomMasterID > 0)
            {
                asset.RelatedRoomMasterID = selectedRoomMasterID;
            }

            if (MapPos.X != 0 && MapPos.Y != 0)
            {
                asset.MapX = MapPos.X;
                asset.MapY = MapPos.Y;
            }

            var addAssetPage = new AddAssetPage(asset, true);
            addAssetPage.AddAssetSent += AssetCreated;
            Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(addAssetPage));
            Navigation.PopPopupAsyncFixed();
        }

        private void AssetCreated(object sender, EventArgs eventArgs)
        {
            // Same two-stage refresh as tickets: now, and again when the outbox sends the asset.
            UpdateRegistrations();

            (sender as AddAssetPage).AddAssetSent -= AssetCreated;
            Outbox<AssetAction>.Instance.Sent += AssetSent;
        }

        private void AssetSent(object sender, AssetAction e)
        {
            // Detaches itself so each creation refreshes the map once on send.
            Outbox<AssetAction>.Instance.Sent -= AssetSent;
            UpdateRegistrations();
        }

        private void AddImageRegistration()
        {
            // Passes MapPos as is, even when it is (0,0), and no completion handler is attached.
            var viewmodel = new AddImageRegistrationViewModel(selectedFloorMasterID, selectedBuildingMasterID, selectedRoomMasterID, MapPos);
            var page = new AddImageRegistrationPage(viewmodel);
            Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(page));
            Navigation.PopPopupAsyncFixed();
        }

        private async void Callout2D_InfoClicked()
        {
            // The info title works only when a room was hit by the last tap.
            if (ViewModel.SelectedRoomMasterID == null)
            {
                return;
            }

            var page = new RoomReportPage(ViewModel.SelectedRoomMasterID.Value, "");
            // Room edits come back through RefreshRooms.
            page.RoomEdited += RefreshRooms;
            await Navigation.PushAsyncFixed(page);
        }

        private void RefreshRooms(object sender, EventArgs e)
        {
            // Reloads the room cache, then has the tile view fetch its rooms again on the main
            // thread.
            FM.Rooms.Caching.RoomReportCache.Instance.Update(forceReload: false, alwaysUpdate: true);

            Device.BeginInvokeOnMainThread(() =>
            {
                TileView.GetRooms();

                //Close the callout to reload room information
                CloseCallout2D();

                TileView.DeselectRoom();
            });
        }

        private void Callout2D_ItemSelected(object sender, DrawingCalloutItem e)
        {
            // Closes the callout before opening the detail page.
            CloseCallout2D();

            // Work orders and tickets both open the PM report, built from a compact item holding
            // ID, type and title. Asset types open the asset report. Any other type only closes
            // the callout.
            if (e.TypeID == (int)CalbedexFmObjectTypeEnum.WorkOrder)
            {
                var wo = new WorkOrderCompactItem()
                {
                    MasterID = e.ID,
                    ObjectType = (CalbedexFmObjectTypeEnum)e.TypeID,
                    Title = e.Text
                };

                var reportPage = new PMReportPage(new PMReportViewModel(wo));
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PushAsyncFixed(reportPage);
                });
            }
            if (e.TypeID == (int)CalbedexFmObjectTypeEnum.QualityInspection)
            {
                var ticket = new WorkOrderCompactItem()
                {
                    MasterID = e.ID,
                    ObjectType = (CalbedexFmObjectTypeEnum)e.TypeID,
                    Title = e.Text
                };

                var reportPage = new PMReportPage(new PMReportViewModel(ticket));
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PushAsyncFixed(reportPage);
                });
            }
            else if (e.TypeID == (int)CalbedexFmObjectTypeEnum.Asset)
            {
                var assetPage = new AssetReportPage(e.ID, e.Text);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PushAsyncFixed(assetPage);
                });
            }
        }

        private void CloseCallout2D()
        {
            // Can be called with no callout open; then only the room deselect, the refresh and the
            // spot hide take effect.
            if (Callout2D != null)
            {
                Callout2D.ItemSelected -= Callout2D_ItemSelected;
                PageGrid.Children.Remove(Callout2D);
                
            }

            Callout2D?.Close();
            Callout2D = null;
            TileView?.DeselectRoom();
            TileView?.RequestRefresh();
            // The spot is hidden, not removed, so SetCalloutSpot can reuse it.
            SetCalloutSpot(ref CalloutSpot2D, false);
        }


        /// <summary>
        /// A ref parameter can't be captured by a lambda, so the spot is copied to a local and the
        /// add flag is decided before the main-thread post.
        /// </summary>
        private void SetCalloutSpot(ref Image calloutSpot, bool visible, Point? position = null, double paddingX = 0, double paddingY = 0)
        {
            bool add = false;

            if (calloutSpot == null)
            {
                add = true;
                calloutSpot = CreateCalloutSpot(20);
            }
            var spot = calloutSpot;

            Device.BeginInvokeOnMainThread(() =>
            {
                if (add)
                {
                    PageGrid.Children.Add(spot, 0, 0);
                    // Keeps the 2D callout above a newly added spot.
                    if (Callout2D != null)
                    {
                        PageGrid.RaiseChild(Callout2D);
                    }
                }

                if (position != null)
                {
                    // Centers the 20-unit image. For example, position (100,50) with no padding
                    // gives translation (90,40). A null position keeps the last translation.
                    spot.TranslationX = position.Value.X - 10 + paddingX;
                    spot.TranslationY = position.Value.Y - 10 + paddingY;
                }
                spot.IsVisible = visible;
            });
        }

        private Image CreateCalloutSpot(double size)
        {
            // Start alignment makes the translation an offset from the cell's top-left corner. The
            // image starts hidden.
            return new Image
            {
                Source = ImageSource.FromFile("SpotTexture.png"),
                WidthRequest = size,
                HeightRequest = size,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                IsVisible = false
            };
        }

        private void ViewModel_RegistrationsUpdated(object sender, EventArgs e)
        {
            UpdateRegistrations();
        }

        /// <summary>
        /// Rebuilds the map signs from the view model and the filter. This method is async void, so
        /// callers don't wait for it.
        /// </summary>
        private async void UpdateRegistrations()
        {
            ViewModel.ObjectTypeToDisplay = signFilter.ObjectType;
            ViewModel.FilterText = signFilter.ToString();

            // Stays empty when registrations may not be shown, which yields a zero count.
            List<(string, Double2, uint)> items = new List<(string, Double2, uint)>();

            if(ViewModel.CanShowRegistrations)
            {
                var newItems = await ViewModel.GetRegistrationItems();

                items = newItems.Select(x => (x.Text, x.Position, x.Color))
                    .ToList();
            }

            // Case-insensitive search on the sign text. For example, "pump" keeps "Water Pump" and
            // drops "Valve", giving a count of 1.
            if (!String.IsNullOrEmpty(signFilter.SearchText))
                items = items.Where(t => t.Item1.ToLower().IndexOf(signFilter.SearchText.ToLower()) > -1).ToList();

            ViewModel.FilterSubText = $"{items.Count} {"Results".T().ToLower()}";

            // The filter button and the filter bar are always opposite.
            ViewModel.ShowFilterButton = signFilter.ShowButton();
            ViewModel.ShowFilterBar = !signFilter.ShowButton();

            // Any open callout lists stale items, so it is closed.
            CloseCallout2D();

            // Refresh and sign update are two separate main-thread posts, in that order.
            Device.BeginInvokeOnMainThread(() =>
            {
                TileView?.RequestRefresh();
            });

            Device.BeginInvokeOnMainThread(() =>
            {
                TileView?.SetTextSigns(items);
            });
        }

        private void ViewModel_Opening3D(object sender, EventArgs e)
        {
            Open3D();
        }

        private void ViewModel_Closing3D(object sender, EventArgs e)
        {
            // Closing 3D removes its callout and selector and forgets the peeled elements. The
            // layout then uses whatever Showing3D the view model now holds.
            CloseCallout3D();
            TileView.HideSpot(ResourceManager.Type.Point3DSelector);
            ViewModel.Selection.PeeledColors?.Clear();
            UpdateLayout(ViewModel.Showing3D);
        }

        private void Open3D()
        {
            // With no map position, the map center becomes the 3D target; this is null while the
            // tile view does not exist.
            if (ViewModel.Selection.MapPosition == null)
            {
                ViewModel.Selection.MapPosition = TileView?.Center;
            }
            else if (!ViewModel.Open3DOnReady)
            {
	            // Center in tileview to position of 3D camera target
                TileView.Center = ViewModel.Selection.MapPosition.Value;
            }

            // Set before UpdateLayout so the cube view is added and given space.
            ViewModel.Showing3D = true;
            UpdateRegistrations();

            // The 2D callout closes and the model starts loading only after the layout has run.
            UpdateLayout(ViewModel.Showing3D, () =>
            {
                CloseCallout2D();
                OpenFree3D();
            });
        }

        private void MainGrid_SizeChanged(object sender, EventArgs e)
        {
            // Callouts are closed only on an orientation flip, since their positions belong to the
            // old layout. For example, 800x600 rotated to 600x800 closes both.
            var isHorizontal = MainGrid.Width > MainGrid.Height;
            if (isHorizontal != IsHorizontalLayout)
            {
                CloseCallout2D();
                CloseCallout3D();
            }
            IsHorizontalLayout = isHorizontal;
            UpdateLayout(ViewModel.Showing3D);
            ViewModel.UpdateFloatBarLabelText();
        }

        private void UpdateLayout(bool cubeVisible, Action callback = null)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // The first pass creates the cube view even while 3D is hidden; it is added to
                // Grid3D only once visible.
                if (CubeView == null)
                {
                    CreateCubeView();
                }

                // Dynamically add cube view if visible and not a child
                if (cubeVisible && !Grid3D.Children.Contains(CubeView))
                {
                    Grid3D.Children.Add(CubeView);
                    global::Common.Utilities.Utilities.LowerChild(Grid3D, CubeView);
                }
                var mainGrid = MainGrid;
                // Xamarin reports negative sizes before the first layout. The method stops there,
                // and the callback is skipped too.
                if (mainGrid.Width < 0 || mainGrid.Height < 0)
                {
                    return;
                }
                IsHorizontalLayout = mainGrid.Width >= mainGrid.Height;
                // Horizontal: 3D takes column 1 and row 1 collapses. The width is the full width
                // in full screen, else min(2/3 width, height). For example, 1200x700 gives
                // min(800,700) = 700.
                if (IsHorizontalLayout)
                {
                    CubeView.Padding = new Thickness(.5, 0, 0, 0);
                    Grid.SetRow(Grid3D, 0);
                    Grid.SetColumn(Grid3D, 1);
                    mainGrid.RowDefinitions[1].Height = 0;
                    mainGrid.ColumnDefinitions[1].Width = cubeVisible
                        ? (ViewModel.ShowingFullScreen
                            ? mainGrid.Width
                            : Math.Min(mainGrid.Width * 2 / 3, mainGrid.Height))
                        : 0;
                }
                else
                {
                    // Vertical: 3D takes row 1 and column 1 collapses. The height is min(width,
                    // 2/3 height); for example, 600x1000 gives min(600, 666.7) = 600.
                    CubeView.Padding = new Thickness(0, .5, 0, 0);
                    Grid.SetRow(Grid3D, 1);
                    Grid.SetColumn(Grid3D, 0);
                    mainGrid.ColumnDefinitions[1].Width = 0;
                    mainGrid.RowDefinitions[1].Height = cubeVisible
                        ? (ViewModel.ShowingFullScreen
                            ? mainGrid.Height
                            : Math.Min(mainGrid.Width, mainGrid.Height * 2 / 3))
                        : 0;
                }
                // In full screen with 3D, Grid2D moves to cell (1,1). Since one of that row and
                // column was just set to zero, the map collapses and the cube fills the page.
                Grid.SetRow(Grid2D, ViewModel.ShowingFullScreen && cubeVisible ? 1 : 0);
                Grid.SetColumn(Grid2D, ViewModel.ShowingFullScreen && cubeVisible ? 1 : 0);

                TileView?.RequestRefresh();

                if (cubeVisible)
                {
                    CubeView?.RequestRefresh();
                }

                // The expand arrow points toward the split: rotated -90/0 beside the cube, and
                // 90/180 in full screen. In full screen it is offset by the top safe-area inset
                // plus 4.
                if (CubeView.IsVisible)
                {
                    Expand3DButton.VerticalOptions = IsHorizontalLayout ? LayoutOptions.Center : LayoutOptions.Start;
                    Expand3DButton.HorizontalOptions = IsHorizontalLayout ? LayoutOptions.Start : LayoutOptions.Center;

                    if (ViewModel.ShowingFullScreen)
                    {
                        var insets = DependencyServiceFactory.AppUtils.GetSafeAreaInset().Top + 4;
                        Expand3DButton.TranslationY = IsHorizontalLayout ? 0 : insets;
                        Expand3DButton.TranslationX = IsHorizontalLayout ? insets : 0;
                        Expand3DButton.Rotation = IsHorizontalLayout ? 90 : 180;
                    }
                    else
                    {
                        Expand3DButton.TranslationY = IsHorizontalLayout ? 0 : -10;
                        Expand3DButton.TranslationX = IsHorizontalLayout ? -10 : 0;
                        Expand3DButton.Rotation = IsHorizontalLayout ? -90 : 0;
                    }

                    // In horizontal layout on iOS, the close button is pushed down by
                    // ButtonsPadding; everywhere else the offset is 4.
                    Close3DButton.TranslationY = IsHorizontalLayout && Device.RuntimePlatform == Device.iOS
                        ? ViewModel.ButtonsPadding
                        : 4;
                }


                // Elevation control is offered only in full screen.
                CubeView.AllowElevationControl = ViewModel.ShowingFullScreen;

                UpdateButtonMargins();

                // Complete callback
                callback?.Invoke();
            });

        }

        private void SetupFreeViewerHandler()
        {
            FreeViewerHandler = new Helpers.FreeViewerHandler()
            {
                Page = this,
            };

            // When the model is ready, the view model loads the viewer and the 3D selector is
            // drawn on the map.
            FreeViewerHandler.ModelReady += (object sender, EventArgs args) =>
            {
                ViewModel.LoadFreeViewer();
                
                //Always tell the map to show the 3D asset sign when the viewer is ready
                TileViewShowSpot(ResourceManager.Type.Point3DSelector);
            };

            FreeViewerHandler.DownloadClosed += (object sender, EventArgs args) =>
            {
                // A closed or declined download closes the 3D view.
                Close3D();
            };

            FreeViewerHandler.DownloadSucceeded += (object sender, EventArgs args) =>
            {
                // Loads the downloaded model only if 3D is still open.
                if (ViewModel.Showing3D)
                {
                    ViewModel.LoadFreeViewer(true);
                }
            };

            FreeViewerHandler.DownloadDeclined += (object sender, EventArgs args) =>
            {
                Close3D();
            };


            FreeViewerHandler.WillUpdateModel += (object sender, EventArgs args) =>
            {
                // Before the model is replaced, the scene is cleared with an empty node list.
                if (ViewModel.FreeModelData != null)
                {
                    LoadedModelData modelData = new LoadedModelData {Nodes = new List<SlimNode>()};
                    CubeView.SetScene(ViewModel.Selection.Building.MasterID, modelData);
                }
            };
        }

        private void OpenFree3D()
        {
            // Needs free-mode support, the handler and a BIM building. Without them, the 3D pane
            // appears but no model is started.
            if (CubeView.CanFreeMode && FreeViewerHandler != null && ViewModel.SelectedBuilding.BIM_BuildingBaseID > 0)
            {
                FreeViewerHandler.BIMBuildingBaseID = ViewModel.SelectedBuilding.BIM_BuildingBaseID;
                FreeViewerHandler.Start();
                
                TileViewShowSpot(ResourceManager.Type.Point3DSelector);

                // In view-location mode picking is off, which matches the tap handler ignoring
                // taps.
                CubeView.PickingEnabled = !ViewModel.Open3DOnReady;
            }

        }

        private void Close3D()
        {
            // Hides the selector, marks 3D closed and collapses the 3D pane.
            TileView?.HideSpot(ResourceManager.Type.Point3DSelector);
            ViewModel.Showing3D = false;
            UpdateLayout(ViewModel.Showing3D);
        }

        private void CreateElementFilter(int filterid)
        {
            // Created once and sized by the model's MaxID. Later calls reuse it and only load
            // another filter for the building, refreshing the cube when done.
            if (ElementFilter == null)
            {
                ElementFilter = new ElementFilter(CubeView.engine);
                ElementFilter.Reset(ViewModel.FreeModelData.MaxID);
            }

            ElementFilter.SetFromFile(ViewModel.SelectedBuilding.BIM_BuildingBaseID, filterid, () =>
                CubeView.RequestRefresh(), true);
        }

        private void CreateCallout3D()
        {
            // The phantom label and the peel and cut buttons are 3D-only. The primary button
            // starts hidden until CubeView_ElementSelected knows the element.
            Callout3D = new DrawingCallout
            {
                UsePhantomLabel = true,
                PrimaryButtonIcon = "ComposeFAB.png",
                PrimaryButtonText = "Create".T(),
                PrimaryButtonCommand = new Command(Callout3D_PrimaryClicked),
                TitleCommand = new Command(Callout3D_InfoClicked)
            };

            Callout3D.Add(DrawingUtilities.CreatePeelButton(Callout3D_PeelClicked));
            Callout3D.Add(DrawingUtilities.CreateCutButton(Callout3D_CutClicked));

            // The top margin rule is the reverse of the 2D callout: it adds 20 only with a
            // navigation bar and outside full screen.
            if (NavigationPage.GetHasNavigationBar(this) && !ViewModel.ShowingFullScreen)
            {
                Callout3D.FrameMargin.Top += 20;
            }

            Callout3D.ShowPrimaryButton = false;
            PageGrid.Children.Add(Callout3D, 0, 0);
        }

        private async void Callout3D_AssetClicked()
        {
            // Opens the asset report for the asset behind the selected element.
            if (selectedAsset != null)
            {
				await Navigation.PushAsyncFixed(
					new AssetReportPage(selectedAsset.MasterID, selectedAsset.Name));
            }
        }

        private async void Callout3D_PrimaryClicked()
        {
            // The callout closes, and the selection becomes a 3D location, only once both
            // screenshots are in. The code below does not wait for that.
            TakeScreenshots(() =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    CloseCallout3D();
                    ViewModel.Selection.LocationType = LocationType.Location3D;
                });
            });

            if (ViewModel.Selection != null)
            {
                // A picked element with an external ID but no asset offers Asset or Work order
                // placed on that element.
                if (!String.IsNullOrEmpty(ViewModel.Selection?.ElementExternalID) && selectedAsset == null)
                {
	                // Placement button was pressed in 3D,
	                // and the selected element has no respective registration
	                var mapPos = ViewModel.Selection.Mapping.To2D(
		                new Double3(selectedBimElement.MapX, 0, selectedBimElement.MapY)
	                );

                    var roomMasterID = TileView.SelectedRoomFromMapPosition(mapPos);
                    ViewModel.SelectedRoomMasterID = roomMasterID;
                    var room = RoomReportCache.Instance.GetRoom(roomMasterID ?? 0);

                    // If no room is found there, the clicked world position's X and Z are tried
                    // instead.
                    if (room == null && ViewModel.Selection.WorldPosition != null)
                    {
                        mapPos = ViewModel.Selection.Mapping.To2D(
                            new Double3(
                                ViewModel.Selection.WorldPosition.Value.X,
                                0,
                                ViewModel.Selection.WorldPosition.Value.Z));
                        roomMasterID = TileView.SelectedRoomFromMapPosition(mapPos);
                        ViewModel.SelectedRoomMasterID = roomMasterID;
                        room = RoomReportCache.Instance.GetRoom(roomMasterID ?? 0);
                    }

                    var result = await DisplayActionSheet("Select object type".T(), "Cancel".T(), null, "Asset".T(), "Work order".T());

                    if (result == "Asset".T())
                    {
                        var asset = RpcUtilities.GetNewAsset();
                        asset.RelatedBuildingMasterID = ViewModel.SelectedBuilding.MasterID;
                        asset.ExternalID = ViewModel.Selection.ElementExternalID;
                        asset.RelatedFloorMasterID = ViewModel.Selection.FloorMasterID;

                        if (room != null)
                        {
	                        asset.RelatedRoomMasterID = room.MasterID;
                        }

                        ViewModel.Selection.Mapping.To2D(ViewModel.Selection.WorldPosition.Value);

                        // The click point is mapped to 2D and copied only when neither axis is
                        // NaN.
                        var clickPosition2DSpace = ViewModel.Selection.Mapping.To2D(CubeView.ClickPosition);

                        if (!Double.IsNaN(clickPosition2DSpace.X) && !Double.IsNaN(clickPosition2DSpace.Y))
                        {
                            asset.MapX = clickPosition2DSpace.X;
                            asset.MapY = clickPosition2DSpace.Y;
                        }

                        asset.RelatedFloorMasterID = ViewModel.SelectedFloor.MasterID;
                        asset.RelatedDrawingMasterID = ViewModel.DrawingMasterID;

                        // Both 2D images reuse the same tile screenshot; the near one also carries
                        // the click coordinates. Every nullable Value here must be set, or the
                        // call throws.
                        asset.PlacementImages = new PlacementImages()
                        {
                            Screenshot3D =
                                new PlacementImage3D()
                                {
                                    CubeViewScreenshotBytes = ViewModel.Selection.CubeViewScreenshotBytes,
                                    ClickDirectionX = ViewModel.Selection.ClickDirection.Value.X,
                                    ClickDirectionY = ViewModel.Selection.ClickDirection.Value.Y,
                                    ClickDirectionZ = ViewModel.Selection.ClickDirection.Value.Z,
                                    CameraDirectionX = ViewModel.Selection.CameraDirection.Value.X,
                                    CameraDirectionY = ViewModel.Selection.CameraDirection.Value.Y,
                                    CameraDirectionZ = ViewModel.Selection.CameraDirection.Value.Z,
                                    WorldPositionX = ViewModel.Selection.WorldPosition.Value.X,
                                    WorldPositionY = ViewModel.Selection.WorldPosition.Value.Y,
                                    WorldPositionZ = ViewModel.Selection.WorldPosition.Value.Z,
                                    YFov = ViewModel.Selection.FieldOfViewY.Value
                                },
                            Screenshot2DFar = new PlacementImage2D() {TileViewScreenshotBytes = ViewModel.Selection.TileViewScreenshotBytes},
                            Screenshot2DNear = new PlacementImage2D()
                                {TileViewScreenshotBytes = ViewModel.Selection.TileViewScreenshotBytes, ClickX = asset.MapX, ClickY = asset.MapY}
                        };

                        var page = new AddAssetPage(asset,true);
                        await Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(page));
                    }
                    else if (result == "Work order".T())
                    {
                        // The work order is placed on the element and the room, when one was
                        // found.
                        var placement = new PlacementResponse()
                        {
                            BuildingMasterID = ViewModel.SelectedBuilding.MasterID,
                            BuildingName = ViewModel.SelectedBuilding.Name,
                            BIMElementName = selectedBimElement.Name,
                            BIMElementID = ViewModel.Selection.ElementID
                        };

                        if (room != null)
                        {
                            placement.RoomName = room.RoomName;
                            placement.RoomMasterID = room.MasterID;
                        }

                        var wo = FM.Service.RpcUtilities.GetEmptyWorkOrder();

                        ViewModel.Selection.Mapping.To2D(ViewModel.Selection.WorldPosition.Value);

                        var clickPosition2DSpace = ViewModel.Selection.Mapping.To2D(CubeView.ClickPosition);

                        if (!Double.IsNaN(clickPosition2DSpace.X) && !Double.IsNaN(clickPosition2DSpace.Y))
                        {
                            wo.MapX = clickPosition2DSpace.X;
                            wo.MapY = clickPosition2DSpace.Y;
                        }

                        wo.FloorMasterID = ViewModel.SelectedFloor.MasterID;
                        wo.DrawingMasterID = ViewModel.DrawingMasterID;

                        wo.PlacementImages = new PlacementImages()
                        {
                            Screenshot3D =
                                new PlacementImage3D()
                                {
                                    CubeViewScreenshotBytes = ViewModel.Selection.CubeViewScreenshotBytes,
                                    ClickDirectionX = ViewModel.Selection.ClickDirection.Value.X,
                                    ClickDirectionY = ViewModel.Selection.ClickDirection.Value.Y,
                                    ClickDirectionZ = ViewModel.Selection.ClickDirection.Value.Z,
                                    CameraDirectionX = ViewModel.Selection.CameraDirection.Value.X,
                                    CameraDirectionY = ViewModel.Selection.CameraDirection.Value.Y,
                                    CameraDirectionZ = ViewModel.Selection.CameraDirection.Value.Z,
                                    WorldPositionX = ViewModel.Selection.WorldPosition.Value.X,
                                    WorldPositionY = ViewModel.Selection.WorldPosition.Value.Y,
                                    WorldPositionZ = ViewModel.Selection.WorldPosition.Value.Z,
                                    YFov = ViewModel.Selection.FieldOfViewY.Value
                                },
                            Screenshot2DFar = new PlacementImage2D() {TileViewScreenshotBytes = ViewModel.Selection.TileViewScreenshotBytes},
                            Screenshot2DNear = new PlacementImage2D()
                                {TileViewScreenshotBytes = ViewModel.Selection.TileViewScreenshotBytes, ClickX = wo.MapX, ClickY = wo.MapY}
                        };

                        var viewmodel = new EditWorkOrderViewModel(wo, WorkOrderMobileAction.Insert);
                        viewmodel.SetPlacement(placement);

                        viewmodel.WorkOrder.RelatedBIMElementName = selectedBimElement.Name;
                        viewmodel.WorkOrder.RelatedBIMElementID = selectedBimElement.RenderColor;


                        var page = new EditWorkOrderPage(viewmodel);
                        await Navigation.PushModalAsync(new ExtendedNavigationPage(page));
                    }

                    // Returns so the asset branch below is skipped.
                    return;
                }
            }

            // With an asset selected, only a work order is offered, placed on the asset's location
            // rather than the click point.
            if (selectedAsset != null)
            {
                var result = await DisplayActionSheet("Select object type".T(), "Cancel".T(), null, "Work order".T());

                if (result == "Work order".T())
                {
                    // Placement button was pressed based on asset,
                    // so placement to asset location, not 3D-mouse position
                    
                    var placement = new PlacementResponse()
                    {
                        BuildingMasterID = selectedAsset.RelatedBuildingMasterID,
                        BuildingName = selectedAsset.BuildingName,
                        RoomMasterID = selectedAsset.RelatedRoomMasterID,
                        RoomName = selectedAsset.RoomName,
                        BuildingPartMasterID = selectedAsset.MasterID,
                        BuildingPartName = selectedAsset.Name
                    };

                    var viewmodel = new EditWorkOrderViewModel(
                        FM.Service.RpcUtilities.GetEmptyWorkOrder(), WorkOrderMobileAction.Insert);
                    viewmodel.SetPlacement(placement);
                    var page = new EditWorkOrderPage(viewmodel);
                    await Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(page));
                }
            }
        }

        /// <summary>
        /// Opens the BIM element page for the last picked element.
        /// </summary>
        private async void Callout3D_InfoClicked()
        {
            if (selectedBimElement != null)
            {
                await Navigation.PushAsyncFixed(new BIMElementPage(selectedBimElement));
            }
        }

        private void Callout3D_PeelClicked()
        {
            // Hides the selected element and reapplies the hidden set without moving the camera.
            ViewModel.Selection.AddElementToPeeling();
            UpdateCubeView(false);
            CloseCallout3D();
        }

        private void Callout3D_CutClicked()
        {
            // Cuts the model at the selected element and closes the callout.
            ViewModel.IsCutting = true;
            CubeView.CutAtSelection(ViewModel.IsCutting);
            CloseCallout3D();
        }

        private void ViewModel_RemoveCutGizmo(object sender, EventArgs e)
        {
            // Reapplies whatever IsCutting the view model now holds.
            CubeView.CutAtSelection(ViewModel.IsCutting);
        }


        private void CloseCallout3D(bool refresh = true)
        {
            // Runs on the main thread, so code that calls this runs before the callout is removed.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (Callout3D != null)
                {
                    PageGrid.Children.Remove(Callout3D);
                }
                Callout3D?.Close();
                Callout3D = null;
                SetCalloutSpot(ref CalloutSpot3D, false);
                // In view-location mode the located element stays selected and marked.
                if (ViewModel.Selection != null && !ViewModel.Open3DOnReady)
                {
                    ViewModel.Selection.ElementID = 0;
                }

                if (!ViewModel.Open3DOnReady)
                {
                    ElementFilter?.SetMarked(0);
                    CubeView?.DeselectElement(refresh);
                }
            });
        }

        /// <summary>
        /// Clears old bytes, asks the tile view for a screenshot, and asks the cube view as well
        /// while 3D shows. The callback is queued to run once both events have delivered.
        /// </summary>
        private void TakeScreenshots(Action ready)
        {
            ResetCurrentScreenshot();
            TileView.TakeScreenshot();

            if (CubeView != null && ViewModel.Showing3D)
            {
                CubeView.TakeScreenshot();
            }

            lock (screenShotQueue)
            {
                screenShotQueue.Enqueue(ready);
            }
        }

        private void TileView_ScreenshotTaken(object sender, byte[] screenshotBytes2D)
        {
            ViewModel.Selection.TileViewScreenshotBytes = screenshotBytes2D;

            lock (screenShotQueue)
            {
                // Drains the queue when 3D is hidden or its bytes already arrived. For example,
                // with 3D shown and the 2D image first, it waits for the cube handler to drain it.
                if (!ViewModel.Showing3D || ViewModel.Selection.CubeViewScreenshotBytes != null)
                {
                    while (screenShotQueue.Count > 0)
                    {
                        screenShotQueue.Dequeue().Invoke();
                    }
                }
            }
        }


        private void CubeView_ScreenshotTaken(object sender, byte[] screenshotBytes3D)
        {
            ViewModel.Selection.CubeViewScreenshotBytes = screenshotBytes3D;

            lock (screenShotQueue)
            {
                // The mirror rule: the cube handler drains the queue once the 2D bytes are
                // present.
                if (ViewModel.Selection.TileViewScreenshotBytes != null)
                {
                    while (screenShotQueue.Count > 0)
                    {
                        screenShotQueue.Dequeue().Invoke();
                    }
                }
            }
        }

        private void ResetCurrentScreenshot()
        {
            // Stores the layout orientation along with the cleared images.
            ViewModel.Selection.DrawingViewIsHorizontalLayout = IsHorizontalLayout;
            ViewModel.Selection.CubeViewScreenshotBytes = null;
            ViewModel.Selection.TileViewScreenshotBytes = null;
        }

        private void CreateCubeView()
        {
            CubeView = new ThreeDView(ViewModel.FreeEngineReady);
            CubeView.Tapped += CubeView_Tapped;
            CubeView.Rotated += CubeView_Rotated;
            CubeView.Moved += CubeView_Moved;
            CubeView.ElementSelected += CubeView_ElementSelected;
            CubeView.GPUBuffersDisposed += CubeView_GPUBuffersDisposed;
            CubeView.ScreenshotTaken += CubeView_ScreenshotTaken;

            // Cube visibility follows the view model's Show3DView property.
            CubeView.SetBinding(IsVisibleProperty, "Show3DView", BindingMode.OneWay);
        }

        private void CubeView_Tapped(object sender, Point? point)
        {
            // Taps are ignored in view-location mode and while 3D is hidden.
            if (ViewModel.Open3DOnReady)
            {
	            return;
            }

            if (!ViewModel.Showing3D)
            {
                return;
            }

            // Toggles the callout: a tap with it open only closes it.
            if (Callout3D != null)
            {
                CloseCallout3D();
            }
            else if (point != null)
            {
                CreateCallout3D();
                // The padding is the space left of or above the cube in MainGrid, which converts
                // the tap to page coordinates. For example, a 1200-wide grid with a 700-wide cube
                // gives paddingX 500.
                var paddingY = MainGrid.Height - CubeView.Height;
                var paddingX = MainGrid.Width - CubeView.Width;


                Callout3D.ComputeSize((int)MainGrid.Width, (int)MainGrid.Height, (int)(point.Value.X + paddingX), (int)(point.Value.Y + paddingY),
                    true);

                SetCalloutSpot(ref CalloutSpot3D, true, point, paddingX, paddingY);
            }

            // Camera data is recorded on every tap, for later screenshots and placement.
            ViewModel.Selection.ClickDirection = CubeView.ClickDirection;
            ViewModel.Selection.CameraDirection = CubeView.CameraDirection;
            ViewModel.Selection.FieldOfViewY = CubeView.FieldOfViewY;
        }

        private void CubeView_ElementSelected(object sender, int element)
        {
            // Marks the element at once, before its details arrive.
            ElementFilter?.SetMarked(element);

            if (CubeView?.FreeMode ?? false)
            {
                CubeView?.RequestRefresh();
            }

            // The detail lookup is asynchronous, and the result is applied on the main thread.
            ViewModel.GetElementName(element, (title, assetMobile, bimElement) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    selectedAsset = null;

                    // If the callout was closed in the meantime, the result is dropped;
                    // selectedAsset is still cleared.
                    if (this.Callout3D == null)
                    {
                        return;
                    }

                    if (assetMobile != null)
                    {
                        selectedAsset = assetMobile;
                        Callout3D.Add(DrawingUtilities.CreateAssetButton(Callout3D_AssetClicked));
                    }

                    // A null BIM element keeps the previous value.
                    if (bimElement != null)
                    {
                        selectedBimElement = bimElement;
                    }

                    this.Callout3D.TitleText = title;
                    this.Callout3D.TitleIcon = "Info.png";

                    // Same rule as in 2D but without the access check: ViewRegistrations with
                    // creation allowed, or SelectLocation.
                    var showPrimaryButton =
                        this.ViewModel.Mode == Common.ViewModels.Mode.ViewRegistrations &&
                        ViewModel.CanCreateRegistrations;

                    this.Callout3D.ShowPrimaryButton =
                        showPrimaryButton ||
                        ViewModel.Mode == Common.ViewModels.Mode.SelectLocation;

                    this.Callout3D.ComputeSize((int)MainGrid.Width, (int)MainGrid.Height);
                    ViewModel.Selection.TargetPosition = CubeView.ClickPosition;
                });
            });
        }

        private void CubeView_Rotated(object sender, Double2 e)
        {
            // Rotation closes the callout and redraws the selector with the new heading.
            CloseCallout3D();
            ViewModel.Selection.CameraDirection = CubeView.CameraDirection;

            TileViewShowSpot(ResourceManager.Type.Point3DSelector);
        }

        private void CubeView_Moved(object sender, Double3 e)
        {
            // Moving closes the callout and, when a mapping exists, moves the 2D target to follow
            // the camera.
            CloseCallout3D();

            if (ViewModel.Selection?.Mapping != null)
            {
                var oldMapPosition = ViewModel.Selection.MapPosition;
                var newMapPosition = ViewModel.Selection.Mapping?.To2D(e);

                ViewModel.SetMapPosition(newMapPosition);

                // Shifts the map by the change in position. For example, old (10,5) and new (12,7)
                // give an offset of (2,2). The first move, with no old position, gives no offset.
                TileViewShowSpot(ResourceManager.Type.Point3DSelector,
                    oldMapPosition == null
                        ? (Double2?)null
                        : ViewModel.Selection.MapPosition.Value - oldMapPosition.Value);
            }
        }

        private void CubeView_GPUBuffersDisposed(object sender, EventArgs eventArgs)
        {
            // Completes the wait in DisposeGPUBuffers.
            disposeGPUTcs.TrySetResult(true);
        }

        private void UpdateCubeView(bool setPosition = true)
        {
            if (!ViewModel.Showing3D)
            {
                return;
            }

            // Reapplies the peeled elements as hidden and marks the selected element; this needs
            // ElementFilter to exist.
            if (ViewModel.Selection.PeeledColors != null)
            {
                foreach (var e in ViewModel.Selection.PeeledColors)
                {
                    ElementFilter.AddHidden(e);
                }
            }

            if (ViewModel.Selection.ElementID > 0)
            {
                ElementFilter.SetMarked(ViewModel.Selection.ElementID);
            }

            if (setPosition)
            {
                Double3 position;

                // Position order: model center without a mapping; else the stored world position;
                // else the model center plus an error report when there is no map position; else
                // the map position converted to 3D.
                if (ViewModel.Selection.Mapping == null)
                {
                    position = CubeView.GetModelCenterPoint();
                }
                else if (ViewModel.Selection.WorldPosition != null)
                {
                    position = ViewModel.Selection.WorldPosition.Value;
                }
                else if (ViewModel.Selection.MapPosition == null)
                {
                    CalbedexUtil.ReportError("ViewModel.Selection.MapPosition is null");
                    position = CubeView.GetModelCenterPoint();
                }
                else
                {
                    position = ViewModel.Get3DPosition(ViewModel.Selection.MapPosition.Value);
                }

                // Stores the position and moves the camera, then goes through CubeView_Moved so
                // the map follows, which also closes the 3D callout.
                ViewModel.Selection.WorldPosition = position;
                CubeView.SetPosition(position);
                CubeView_Moved(this, position);

                // Restores the saved camera direction and redraws the selector heading.
                if (ViewModel.Selection.CameraDirection != null)
                {
                    CubeView.CameraDirection = ViewModel.Selection.CameraDirection.Value;
                    
                    TileViewShowSpot(ResourceManager.Type.Point3DSelector);
                }
            }
        }

        private void ViewModel_ToggledFullScreen(object sender, EventArgs eventArgs)
        {
            // Closes the callout, re-centers the camera and recomputes the split for the new mode.
            CloseCallout3D();
            UpdateCubeView();
            UpdateLayout(ViewModel.Showing3D);
        }

        private void ViewModel_Filter3DClicked(object sender, Filter3DArguments arg)
        {
            var model = new Filter3DViewModel()
            {
                Selection = ViewModel.Selection,
                Filters = arg.Filters?.Where(x => x.ID > 0).ToList(),
                CurrentFilterID = ElementFilter?.FilterID,
                IsCubeSelected = false,
                FreeSupported = ViewModel.FreeModeSupported ?? false,
                CheckmarkSelectedMode = arg.CheckmarkSelectedMode
            };

            var page = new Filter3DPage(model);
            page.FilterSelected += Filter3D_FilterSelected;
            page.WhiteModelSelected += Filter3D_WhiteModelSelected;
            page.Closed += Filter3D_Closed;

            // The popup is pushed on the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                Navigation.PushPopupAsyncFixed(page);
            });
        }

        private void Filter3D_Closed(object sender, EventArgs e)
        {
            // The page already closed itself, so it is not popped.
            CloseFilter3D(sender as Filter3DPage, false);
        }

        private void Filter3D_FilterSelected(object sender, ViewElementFilter filter)
        {
            CloseFilter3D(sender as Filter3DPage);

            // Forgets peeled elements and stores the filter ID, using 0 for null. With 3D showing,
            // the filter reloads now; otherwise the model download starts.
            ViewModel.Selection.PeeledColors?.Clear();
            ViewModel.ViewFilterID = filter?.ID ?? 0;

            if (ViewModel.Showing3D)
            {
                CreateElementFilter(ViewModel.ViewFilterID);
            }
            else
            {
                FreeViewerHandler.BIMBuildingBaseID = ViewModel.SelectedBuilding.BIM_BuildingBaseID;
                FreeViewerHandler.Start();
            }
        }

        private void Filter3D_WhiteModelSelected(object sender, EventArgs e)
        {
            CloseFilter3D(sender as Filter3DPage);

            // Forgets peeled elements and resets the filter ID to 0; no filter is reloaded here.
            ViewModel.Selection.PeeledColors?.Clear();
            ViewModel.ViewFilterID = 0;
        }

        /// <param name="page">
        /// The page to dispose of
        /// </param>
        /// <param name="pop">
        /// if true, the page will be popped from the
        /// navigation stack
        /// </param>
        private void CloseFilter3D(Filter3DPage page, bool pop = true)
        {
            // All three handlers are detached so the closed page no longer reaches this page.
            page.Closed -= Filter3D_Closed;
            page.FilterSelected -= Filter3D_FilterSelected;
            page.WhiteModelSelected -= Filter3D_WhiteModelSelected;

            if (pop)
            {
                Navigation.PopPopupAsyncFixed();
            }
        }

        private void ViewModel_AugmentedRealityClicked(object sender, EventArgs e)
        {
            // An empty reason means AR is supported: the info popup is shown with OpenAR to
            // continue. Otherwise the reason is shown as an error.
            if (string.IsNullOrWhiteSpace(ViewModel.ARNotSupportedReason))
            {
                TwinBIMInfoPopup.Show(OpenAR,() =>
                {

                });
            }
            else
            {
                DisplayAlert("Error".T(), ViewModel.ARNotSupportedReason, "OK".T());
            }
        }

        private void OpenAR()
        {
            // AR needs the loaded model.
            if (ViewModel.FreeModelData == null)
            {
                return;
            }

            // GPU buffers are freed first, waiting at most 500 ms. The continuation hops to the
            // main thread to push the AR page and hide the GL views.
            DisposeGPUBuffers().ContinueWith((Task t) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    var page = new ARPage(TileView, ViewModel.Selection, ViewModel.FreeModelData, ViewModel.ViewFilterID);
                    var nav = new ExtendedNavigationPage(page);

                    page.Popped += ARPage_OnPopped;
                    Navigation.PushModalAsyncFixed(nav);
                    SetOpenGLVisibility(false);
                });
            });
        }

        private void ARPage_OnPopped(object sender, EventArgs e)
        {
            ((ARPage)sender).Popped -= ARPage_OnPopped;

            SetOpenGLVisibility(true);
        }


        private void BackButton_OnButtonClicked(object sender, EventArgs e)
        {
            // The page is popped the same way it was shown.
            if (IsModal)
            {
	            Navigation.PopModalAsyncFixed();
            }
            else
            {
				Navigation.PopAsyncFixed();
            }
        }

		
        private void StatusBar_OnSizeChanged(object sender, EventArgs e)
        {
            // Keeps the buttons below the status stack when its height changes.
            this.UpdateButtonMargins();
        }

        public void HideNavigation()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            // On iOS the status bar overlay appears and the buttons get 24 of padding, which
            // UpdateLayout uses for the close button.
            if (Device.RuntimePlatform == Device.iOS)
            {
                StatusBarOverlay.IsVisible = true;
                ViewModel.ButtonsPadding = 24;
            }
        }

        private void UpdateButtonMargins()
        {
            // The top stacks get a margin of 5 plus the status stack height, and the overlay takes
            // the safe-area top. The center stack's width is the smaller device side; for example,
            // 390x844 gives 390.
            var buttonMargin = new Thickness(5);
            var insets = DependencyServiceFactory.AppUtils.GetSafeAreaInset();
            var size = DependencyServiceFactory.AppUtils.GetDeviceDimensions();

            // Update Margins based on safe area and statusbar
            var deviceMiscOffset = buttonMargin.Add(new Thickness(0, PageStatusStackLayout?.Height ?? 0, 0, 0));
            StatusBarOverlay.HeightRequest = insets.Top;
            Stack2DTopCenterButtons.Margin = deviceMiscOffset;
            Stack2DTopRightButtons.Margin = deviceMiscOffset;
            Stack2DTopLeftButtons.Margin = deviceMiscOffset;
            Stack3DBottomLeftButtons.Margin = buttonMargin;

            // Update sizing for buttons in center topright
            var isLandscape = true;
            Stack2DTopCenterButtons.WidthRequest =
                (Math.Min(size.Width, size.Height) - (isLandscape ? 0 : 160));
        }

		
        protected void SetOpenGLVisibility(bool visible)
        {
            // Renderer visibility is switched only on Android.
            if (Device.RuntimePlatform == Device.Android)
            {
                CubeView?.SetRendererVisibility(visible);
                TileView?.SetRendererVisibility(visible);
            }
        }


        protected override void OnAppearing()
        {
            // Skipped while a modal is on the stack, and base.OnAppearing is skipped too.
            if (Navigation.ModalStack.Any())
            {
                return;
            }

            SetOpenGLVisibility(true);
            BreadcrumbUtilities.UpdateBreadcrumb();

            // A page shown with no selection opens the drawing selection once.
            if (ViewModel.Selection == null && !forcedSelection)
            {
                forcedSelection = true;
                ViewModel_DrawingSelectionClicked(null, new Point());
            }

            UpdateRegistrations();
            // Registration cache changes redraw the signs while visible; OnDisappearing detaches
            // the handler.
            UserCache.Instance.SignPositionCache.CacheChanged += ViewModel_RegistrationsUpdated;

            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Skipped while a modal is on the stack, which mirrors OnAppearing.
            if (Navigation.ModalStack.Any())
            {
                return;
            }

            UserCache.Instance.SignPositionCache.CacheChanged -= ViewModel_RegistrationsUpdated;
            SetOpenGLVisibility(false);

            base.OnDisappearing();
        }


        public override string ToString()
        {
            // Appends the drawing external ID and the location text joined with ►.
            return $"{base.ToString()} " +
                   $"DrawingExternalID={ViewModel.Selection?.DrawingExternalID} " +
                   $"Location={ViewModel?.Selection?.ToLocationText(" ► ")} ";
        }

        public override void DisposePage()
        {
            base.DisposePage();

            // Disposes both views and drops the viewer handler.
            TileView?.Dispose();
            CubeView?.Dispose();
            FreeViewerHandler = null;
        }

        public async Task DisposeGPUBuffers()
        {
            // Does nothing without a visible cube view. Otherwise it waits for the disposal event
            // or 500 ms, whichever comes first.
            if (CanDisposeGPUBuffers)
            {
                disposeGPUTcs = new TaskCompletionSource<bool>();

                CubeView.DisposeGPUBuffers();

                await Task.WhenAny(disposeGPUTcs.Task, Task.Delay(500));
            }
        }

        /// <summary>
        /// True only when the cube view exists and 3D shows.
        /// </summary>
        public bool CanDisposeGPUBuffers => CubeView != null && ViewModel.Showing3D;
    }
}
