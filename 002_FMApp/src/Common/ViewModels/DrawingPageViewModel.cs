/*
 * Drives a floor-drawing page that shows a tiled 2D drawing, an optional 3D building model and
 * registration signs for one object type at a time. Assigning Selection or calling SetDrawing runs
 * SetDrawingData. That method fetches drawing info when needed, then GetMapProperties reads two
 * XML property files from a local cache folder or downloads them, builds a Zoomify tile provider
 * and raises ProviderChanged. The view then calls SetTileIsReady, which clears the busy state, may
 * switch straight to 3D, and requests room polygons. GetRegistrationItems must run before
 * GetNearestRegistrations, because it fills the sign list that tap lookups search. Setters raise
 * change events for the computed visibility flags that read them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using FM.Common;
using FM.Service;
using FM.Assets.Caching;
using FM.PreventiveMaintenance.Caching;
using Common;
using Common.Models;
using Common.Caching;
using Common.Caching.Synchronization;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;
using TileEngine.TileProvider;
using FMApp.Common.Helpers;
using Xamarin.Forms;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using CalbedexDouble3 = Calbedex.Shared.Geometry3D.Double3;
using CalbedexDouble2 = Calbedex.Shared.Geometry2D.Double2;
using Common.BimEngine;
using Common.DependencyServices;
using System.IO;
using Common.Controls;
using FMApp.DependencyServices;
using FMApp.Common.Models;

namespace FMApp.Common.ViewModels
{
    public partial class DrawingPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Unlike the other commands, this one has a public setter, so a view can swap it. The
        /// constructor installs one that raises ClearFilterClicked with null event data.
        /// </summary>
        private ICommand _clearFilterCommand;
        public ICommand ClearFilterCommand
        {
            get { return _clearFilterCommand; }
            set
            {
                // Assigning the same value again raises no PropertyChanged. The same guard opens
                // each setter in this class.
                if (Equals(_clearFilterCommand, value))
                    return;
                _clearFilterCommand = value;
                OnPropertyChanged();
            }
        }

        private ICommand _moreCommand;
        public ICommand MoreCommand
        {
            get { return _moreCommand; }
            private set
            {
                if (Equals(_moreCommand, value))
                    return;
                _moreCommand = value;
                OnPropertyChanged();
            }
        }

        private ICommand _filterCommand;
        public ICommand FilterCommand
        {
            get { return _filterCommand; }
            private set
            {
                if (Equals(_filterCommand, value))
                    return;
                _filterCommand = value;
                OnPropertyChanged();
            }
        }

        private ICommand _open3DCommand;
        public ICommand Open3DCommand
        {
            get { return _open3DCommand; }
            private set
            {
                if (Equals(_open3DCommand, value))
                    return;
                _open3DCommand = value;
                OnPropertyChanged();
            }
        }

        private ICommand _close3DCommand;
        public ICommand Close3DCommand
        {
            get { return _close3DCommand; }
            private set
            {
                if (Equals(_close3DCommand, value))
                    return;
                _close3DCommand = value;
                OnPropertyChanged();
            }
        }

        private ICommand _filter3DCommand;
        public ICommand Filter3DCommand
        {
            get { return _filter3DCommand; }
            private set
            {
                if (Equals(_filter3DCommand, value))
                    return;
                _filter3DCommand = value;
                OnPropertyChanged();
            }
        }

        private ICommand _toggleFullScreenCommand;
        public ICommand ToggleFullScreenCommand
        {
            get { return _toggleFullScreenCommand; }
            private set
            {
                if (Equals(_toggleFullScreenCommand, value))
                    return;
                _toggleFullScreenCommand = value;
                OnPropertyChanged();
            }
        }

        private ICommand _retryCommand;
        public ICommand RetryCommand
        {
            get { return _retryCommand; }
            private set
            {
                if (Equals(_retryCommand, value))
                    return;
                _retryCommand = value;
                OnPropertyChanged();
            }
        }

        private ICommand _removeCutGizmoCommand;
        public ICommand RemoveCutGizmoCommand
        {
            get { return _removeCutGizmoCommand; }
            private set
            {
                if (Equals(_removeCutGizmoCommand, value))
                    return;
                _removeCutGizmoCommand = value;
                OnPropertyChanged();
            }
        }

        private ICommand _augmentedRealityCommand;
        public ICommand AugmentedRealityCommand
        {
            get { return _augmentedRealityCommand; }
            private set
            {
                if (Equals(_augmentedRealityCommand, value))
                    return;
                _augmentedRealityCommand = value;
                OnPropertyChanged();
            }
        }

        private string _arNotSupportedReason;
        public string ARNotSupportedReason
        {
            get { return _arNotSupportedReason; }
            private set
            {
                if (_arNotSupportedReason == value)
                    return;
                _arNotSupportedReason = value;
                OnPropertyChanged();
            }
        }
        private string _FilterText;
        public string FilterText
        {
            get { return _FilterText; }
            set
            {
                if (_FilterText == value)
                    return;
                _FilterText = value;
                OnPropertyChanged();
            }
        }

        private string _FilterSubText;
        public string FilterSubText
        {
            get { return _FilterSubText; }
            set
            {
                if (_FilterSubText == value)
                    return;
                _FilterSubText = value;
                OnPropertyChanged();
            }
        }

        private ICommand _drawingSelectionTappedCommand;
        public ICommand DrawingSelectionTappedCommand
        {
            get { return _drawingSelectionTappedCommand; }
            private set
            {
                if (Equals(_drawingSelectionTappedCommand, value))
                    return;
                _drawingSelectionTappedCommand = value;
                OnPropertyChanged();
            }
        }

        private bool _IsDrawingSelected;
        public bool IsDrawingSelected
        {
            get { return _IsDrawingSelected; }
            set
            {
                if (_IsDrawingSelected == value)
                    return;

                // ShowRetryButton, ShowFilterButton, ShowFilterBar and TranslationY all read this
                // flag. Their change events are raised here so their bindings re-read them.
                _IsDrawingSelected = value;
                OnPropertyChanged("ShowRetryButton");
                OnPropertyChanged("ShowFilterButton");
                OnPropertyChanged("ShowFilterBar");
                OnPropertyChanged("TranslationY");
                OnPropertyChanged("IsDrawingSelected");
            }
        }

        private BimSelection _Selection;
        public BimSelection Selection
        {
            get { return _Selection; }
            set
            {
                if (Equals(_Selection, value))
                    return;
                _Selection = value;
                OnPropertyChanged("Show3DButtonPopover");
                OnPropertyChanged("ShowFullScreenButton");
                OnPropertyChanged("ShowCloseButton");
                OnPropertyChanged("Selection");
                // SetDrawingData is async void, so assigning Selection can start a drawing-info
                // fetch that finishes after this setter has returned.
                SetDrawingData();
            }
        }

        /// <summary>
        /// Because this is a public field, writing it directly skips both the change event and the
        /// RegistrationsUpdated event that the property raises. The default shows service orders.
        /// </summary>
        public CalbedexFmObjectTypeEnum _objectTypeToDisplay = CalbedexFmObjectTypeEnum.ServiceOrder;

        public CalbedexFmObjectTypeEnum ObjectTypeToDisplay
        {
            get
            {
                return _objectTypeToDisplay;
            }
            set
            {
                if (_objectTypeToDisplay == value)
                    return;
                _objectTypeToDisplay = value;
                OnPropertyChanged();
                // Raised with null event data, so handlers must not read the argument.
                RegistrationsUpdated?.Invoke(this, null);
            }
        }

        private int _ViewFilterId;
        public int ViewFilterID
        {
            get { return _ViewFilterId; }
            set
            {
                if (_ViewFilterId == value)
                    return;
                _ViewFilterId = value;
                OnPropertyChanged();
            }
        }

        public bool ShowRetryButton
        {
            get
            {
                // True only while a drawing is selected, nothing is busy and the tiles are not
                // ready. One example is the state left by a failed drawing-info fetch. This class
                // raises the change event through UpdateButtons and the TileIsReady and
                // IsDrawingSelected setters.
                return !TileIsReady && !IsBusy && IsDrawingSelected;
            }
        }

        public bool _showFilterButton = true;

        public bool ShowFilterButton
        {
            get
            {
                if (!IsDrawingSelected || Open3DOnReady)
                {
                    return false;
                }

                // Requires four things: a selected drawing, no pending 3D open, ViewRegistrations
                // mode and object access for the user. The backing flag alone is not enough.
                return _showFilterButton && Mode == Mode.ViewRegistrations && !UserCache.Instance.Settings.NoObjectAccess;
            }
            set
            {
                if (_showFilterButton == value)
                    return;

                _showFilterButton = value;

                OnPropertyChanged("ShowFilterButton");
                OnPropertyChanged("TranslationY");
            }
        }

        public bool _showFilterBar;

        public bool ShowFilterBar
        {
            get
            {
                if (!IsDrawingSelected || Open3DOnReady)
                {
                    return false;
                }
                
                return _showFilterBar && Mode == Mode.ViewRegistrations && !UserCache.Instance.Settings.NoObjectAccess;
            }
            set
            {
                if (_showFilterBar == value)
                    return;

                _showFilterBar = value;

                OnPropertyChanged("ShowFilterBar");
                OnPropertyChanged("TranslationY");
            }
        }

        public int TranslationY
        {
            get
            {
                // The filter bar takes 60 units of offset and its absence leaves 5. The setters of
                // every input to ShowFilterBar raise this property too.
                if (ShowFilterBar)
                    return 60;
                return 5;
            }
        }

        private Mode _Mode;
        public Mode Mode
        {
            get { return _Mode; }
            set
            {
                if (_Mode == value)
                    return;
                _Mode = value;
                // CanCreateRegistrations, CanShowRegistrations and the filter flags all read Mode,
                // so each one is notified.
                OnPropertyChanged("ShowFilterButton");
                OnPropertyChanged("ShowFilterBar");
                OnPropertyChanged("TranslationY");
                OnPropertyChanged("CanCreateRegistrations");
                OnPropertyChanged("CanShowRegistrations");
                OnPropertyChanged("Mode");
            }
        }

        private int _ButtonsPadding = 4;
        public int ButtonsPadding
        {
            get { return _ButtonsPadding; }
            set
            {
                if (_ButtonsPadding == value)
                    return;
                _ButtonsPadding = value;
                OnPropertyChanged();
            }
        }

        private bool _Showing3D;
        public bool Showing3D
        {
            get { return _Showing3D; }
            set
            {
                if (_Showing3D == value)
                    return;
                _Showing3D = value;
                OnPropertyChanged("EnableStatusBar");
                OnPropertyChanged("Show3DButton");
                OnPropertyChanged("Show3DButtonPopover");
                OnPropertyChanged("Show3DFilterButton");
                OnPropertyChanged("ShowFullScreenButton");
                OnPropertyChanged("ShowCloseButton");
                // UpdateButtons also re-raises the tile-dependent flags, alongside the 3D button
                // flags listed above.
                UpdateButtons();
                OnPropertyChanged("Showing3D");
            }
        }

        public bool EnableStatusBar
        {
            get { return !Showing3D; }
        }

        private bool _IsCutting;
        public bool IsCutting
        {
            get { return _IsCutting; }
            set
            {
                if (_IsCutting == value)
                    return;
                _IsCutting = value;
                OnPropertyChanged("ShowRemoveCutButton");
                OnPropertyChanged("IsCutting");
                UpdateButtons();
            }
        }

        public bool ShowRemoveCutButton
        {
            get { return IsCutting; }
        }

        public bool EnableRegistrationFilterButton
        {
            get { return TileIsReady; }
        }

        public bool ShowAugmentedRealityButton
        {
            get {
                return UserCache.Instance.Settings.ARModeEnabled;
            }
        }

        bool _ShowStatusLabel;
        public bool ShowStatusLabel
        {
            get { return _ShowStatusLabel; }
            set
            {
                if (_ShowStatusLabel == value)
                    return;
                _ShowStatusLabel = value;
                OnPropertyChanged();
                // The status label shares space with the retry and filter controls, so their flags
                // are refreshed whenever it toggles.
                UpdateButtons();
            }
        }

        bool _ShowingFullScreen;
        public bool ShowingFullScreen
        {
            get { return _ShowingFullScreen; }
            set
            {
                if (_ShowingFullScreen == value)
                    return;
                _ShowingFullScreen = value;
                OnPropertyChanged("ShowCloseButton");
                OnPropertyChanged();
            }
        }

        Color _PageStatusBackgroundColor;

        public Color PageStatusBackgroundColor
        {
            get { return _PageStatusBackgroundColor; }
            set
            {
                if (_PageStatusBackgroundColor == value)
                    return;
                _PageStatusBackgroundColor = value;
                OnPropertyChanged();
            }
        }

        string _StatusLabel;

        public string StatusLabel
        {
            get { return _StatusLabel; }
            set
            {
                if (_StatusLabel == value)
                    return;
                _StatusLabel = value;
                OnPropertyChanged();
            }
        }

        string _StatusDetail;

        public string StatusDetail
        {
            get { return _StatusDetail; }
            set
            {
                if (_StatusDetail == value)
                    return;
                _StatusDetail = value;
                OnPropertyChanged();
            }
        }

        bool _TileIsReady;

        public bool TileIsReady
        {
            get { return _TileIsReady; }
            set
            {
                if (_TileIsReady == value)
                    return;
                _TileIsReady = value;
                OnPropertyChanged("ShowRetryButton");
                OnPropertyChanged("EnableRegistrationFilterButton");
                OnPropertyChanged("TileIsReady");
            }
        }

        bool _IsLoadingRegistrations;
        public bool IsLoadingRegistrations
        {
            get { return _IsLoadingRegistrations; }
            set
            {
                if (_IsLoadingRegistrations == value)
                    return;
                _IsLoadingRegistrations = value;
                OnPropertyChanged();
            }
        }

        FormattedString _DrawingBreadcrumb;
        public FormattedString DrawingBreadcrumb
        {
            get { return _DrawingBreadcrumb; }
            set
            {
                if (Equals(_DrawingBreadcrumb, value))
                    return;
                _DrawingBreadcrumb = value;
                OnPropertyChanged();
            }
        }

        private bool _Has3D;
        public bool Has3D
        {
            get { return _Has3D; }
            set
            {
                if (_Has3D == value)
                    return;
                _Has3D = value;
                OnPropertyChanged("Show3DButton");
                OnPropertyChanged("Show3DButtonPopover");
                UpdateButtons();
                OnPropertyChanged("Has3D");
            }
        }

        public bool ShowStatus3DLabel
        {
            // A null FreeModeSupported means support is not yet known. In that case the "not
            // supported" label stays hidden and only an explicit false shows it.
            get { return FreeModeSupported == false; }
        }

        public string Status3DLabel
        {
            get { return L.T("3D not supported"); }
        }

        public string Status3DDetail
        {
            get { return L.T("Your device does not meet the minimum requirement for using 3D."); }
        }

        public bool Show3DButton
        {
            get { return !Showing3D && Has3D; }
        }

        public bool Show3DButtonPopover
        {
            get { return !Showing3D && Has3D && Selection?.Mapping != null; }
        }

        public bool Show3DFilterButton
        {
            // The != false test treats the unknown (null) state as supported, so the 3D filter
            // button appears before FreeEngineReady reports.
            get { return Showing3D && FreeModeSupported != false; }
        }

        public bool ShowFullScreenButton
        {
            get { return Showing3D && FreeModeSupported != false && Selection?.Mapping != null; }
        }


        public bool ShowCloseButton
        {
            get
            {
                if (!Showing3D)
                    return false;
                // Consider full screen without a 2D mapping, which Open3DHandler forces. There
                // ShowFullScreenButton is false, so this close button stays visible as the way out
                // of 3D.
                if (ShowingFullScreen && Selection?.Mapping != null)
                    return false;
                return true;
            }
        }

        global::Common.BimEngine.Loader.LoadedModelData _FreeModelData;

        public global::Common.BimEngine.Loader.LoadedModelData FreeModelData
        {
            get { return _FreeModelData; }
            private set
            {
                if (Equals(_FreeModelData, value))
                    return;
                _FreeModelData = value;
                OnPropertyChanged();
            }
        }

        public event EventHandler FreeViewerReady;
        public event EventHandler LoadFreeViewerFailed;

        /// <summary>
        /// Null until FreeEngineReady reports the engine result, then true or false.
        /// </summary>
        bool? _FreeModeSupported;

        public bool? FreeModeSupported
        {
            get { return _FreeModeSupported; }
            private set
            {
                if (Equals(_FreeModeSupported, value))
                    return;

                _FreeModeSupported = value;
                OnPropertyChanged("ShowStatus3DLabel");
                OnPropertyChanged("Show3DFilterButton");
                OnPropertyChanged("ShowFullScreenButton");
                OnPropertyChanged("FreeModeSupported");
            }
        }

        bool _Show3DView = false;

        public bool Show3DView
        {
            get { return _Show3DView; }
            set
            {
                if (Equals(_Show3DView, value))
                    return;
                _Show3DView = value;
                OnPropertyChanged();
            }
        }

        BuildingInfo _SelectedBuilding;

        public BuildingInfo SelectedBuilding
        {
            get { return _SelectedBuilding; }
            set
            {
                if (Equals(_SelectedBuilding, value))
                    return;
                _SelectedBuilding = value;
                OnPropertyChanged();
            }
        }
        FloorInfo _SelectedFloor;

        public FloorInfo SelectedFloor
        {
            get { return _SelectedFloor; }
            set
            {
                if (Equals(_SelectedFloor, value))
                    return;
                _SelectedFloor = value;
                OnPropertyChanged();
            }
        }

        int _DrawingMasterID;
        public int DrawingMasterID
        {
            get { return _DrawingMasterID; }
            set
            {
                if (_DrawingMasterID == value)
                    return;
                _DrawingMasterID = value;
                OnPropertyChanged();
            }
        }

        int? _SelectedRoomMasterID;
        public int? SelectedRoomMasterID
        {
            get { return _SelectedRoomMasterID; }
            set
            {
                if (Equals(_SelectedRoomMasterID, value))
                    return;
                _SelectedRoomMasterID = value;
                OnPropertyChanged();
            }
        }

        bool _HasShownDisclaimerMessageOnce;
        public bool HasShownDisclaimerMessageOnce
        {
            get { return _HasShownDisclaimerMessageOnce; }
            set
            {
                if (_HasShownDisclaimerMessageOnce == value)
                    return;
                _HasShownDisclaimerMessageOnce = value;
                OnPropertyChanged();
            }
        }

        bool _Open3DOnReady;
        public bool Open3DOnReady
        {
            get
            {
                return _Open3DOnReady;
            }
            set
            {
                if (_Open3DOnReady == value)
                    return;
                _Open3DOnReady = value;
                // A pending 3D open hides the filter controls, and GetRegistrationItems returns
                // nothing while it is set.
                OnPropertyChanged("ShowFilterButton");
                OnPropertyChanged("ShowFilterBar");
                OnPropertyChanged("TranslationY");
                OnPropertyChanged("Open3DOnReady");
            }
        }

        public bool CanCreateRegistrations
        {
            get { return Mode == Mode.ViewRegistrations && (UserCache.Instance.Settings.AllowEditBuildingParts || UserCache.Instance.Settings.AllowEditPreventiveMaintenance); }
        }
        public bool CanShowRegistrations
        {
            get {
                // Registrations are hidden only in the location-picking, location-viewing and
                // screen-capture modes. Every other mode shows them.
                return (Mode != Mode.SelectLocation && Mode != Mode.ViewLocation && Mode != Mode.ScreenCapture);
            }
        }

        public event EventHandler MoreClicked;
        public event EventHandler<Xamarin.Forms.Point> DrawingSelectionClicked;
        public event EventHandler FilterClicked;
        public event EventHandler RegistrationsUpdated;
        public event EventHandler<TileProviderBase> ProviderChanged;
        /// <summary>
        /// This is a public delegate field, not an event, so outside code can assign or invoke it
        /// directly. GetRooms invokes it with the room polygons.
        /// </summary>
        public EventHandler<GetRoomPolygonMeshResult> RoomsChanged;
        public event EventHandler UpdatingRooms;
        public event EventHandler RetryClicked;
        public event EventHandler<SignPosition> SignClicked;
        public event EventHandler RemoveCutGizmo;
        public event EventHandler ToggledFullScreen;
        public event EventHandler AugmentedRealityClicked;
        public event EventHandler Opening3D;
        public event EventHandler Closing3D;
        public event EventHandler<Filter3DArguments> Filter3DClicked;
        public event EventHandler ClearFilterClicked;
        

        /// <summary>
        /// Holds the MasterID of the building whose model was last requested, or -1 when none was
        /// requested or the last load failed. Open3DHandler and LoadFreeViewer compare it with the
        /// selected building to decide whether cached model data still applies.
        /// </summary>
        int _Loaded3DBuilding = -1;
        int currentDrawingMasterID = -1;

        /// <summary>
        /// The last provider built by SetTileProvider. It is replaced on each successful property
        /// load.
        /// </summary>
        TileProviderBase provider;
        /// <summary>
        /// Null until GetRegistrationItems runs. After that it holds only the sign positions of the
        /// displayed type, in the same order as the signs returned. GetNearestRegistrations
        /// searches it.
        /// </summary>
        List<SignPosition> currentSignPositions;

        public DrawingPageViewModel()
        {
            MoreCommand = new Command(() => MoreClicked?.Invoke(this, EventArgs.Empty));

            FilterCommand = new Command(() => FilterClicked?.Invoke(this, EventArgs.Empty));

            // The command parameter must be a Xamarin.Forms.Point. A null or other value makes the
            // cast throw.
            DrawingSelectionTappedCommand = new Command(x => DrawingSelectionClicked?.Invoke(this, (Xamarin.Forms.Point)x));

            RetryCommand = new Command(Retry);

            // At construction no building or floor is set yet, so this builds the breadcrumb from
            // nulls.
            UpdateFloatBarLabelText();

            Open3DCommand = new Command(Open3DHandler);

            Close3DCommand = new Command(Close3DHandler);

            RemoveCutGizmoCommand = new Command(() =>
            {
                // Clearing IsCutting already calls UpdateButtons when the value changes. The
                // explicit call below also covers the case where cutting was already off.
                IsCutting = false;
                RemoveCutGizmo?.Invoke(this, EventArgs.Empty);
                UpdateButtons();
            });

            Filter3DCommand = new Command(() => Filter3DClicked?.Invoke(this, new Filter3DArguments(FreeModelData?.Filters, true)));

            ToggleFullScreenCommand = new Command(ToggleFullScreen);

            AugmentedRealityCommand = new Command(() => AugmentedRealityClicked?.Invoke(this, EventArgs.Empty));

            ClearFilterCommand = new Command(() => ClearFilterClicked?.Invoke(this, null));

            // The page starts in the "no drawing" state until SetDrawing or a Selection assignment
            // replaces it.
            ShowStatusLabel = true;
            StatusLabel = L.T("No drawing selected");
        }

        public void SetDrawing(int masterId)
        {
            // Selection must already be assigned. SelectedBuilding must be non-null here, because
            // it is read before SetDrawingData reassigns it from Selection.
            IsDrawingSelected = Selection?.Floor != null;
            ShowStatusLabel = !IsDrawingSelected;

            // A building counts as having 3D only with a positive BIM base id and its own Has3D
            // flag set. For example, a base id of 0 gives false whatever the flag says.
            Has3D = SelectedBuilding.BIM_BuildingBaseID > 0 && SelectedBuilding.Has3D;
            Show3DView = Has3D;
            IsBusy = IsDrawingSelected;
            TileIsReady = false;
            // The master id must be set before SetDrawingData, which both returns early on 0 and
            // compares it with any cached drawing info.
            DrawingMasterID = masterId;
            SetDrawingData();

        }

        private async void SetDrawingData()
        {
            SelectedBuilding = Selection?.Building;
            SelectedFloor = Selection?.Floor;
            IsDrawingSelected = Selection?.Floor != null;
            ShowStatusLabel = !IsDrawingSelected;

            // With no selection or no drawing id, only the building, floor and status label are
            // refreshed, and no tiles are requested.
            if (Selection == null || DrawingMasterID == 0)
            {
                return;
            }
            
            Has3D = Selection.Building.BIM_BuildingBaseID > 0 && Selection.Building.Has3D;
            Show3DView = Has3D;


            // Drawing info is fetched again when none is cached or when it belongs to another
            // drawing. For example, cached info for drawing 12 while DrawingMasterID is 15
            // triggers a fetch.
            if (Selection.DrawingInfo == null || (Selection.DrawingInfo.DrawingMasterID != DrawingMasterID))
            {
                IsBusy = true;
                try
                {
                    // A failed fetch shows its error, with Try again, instead of a drawing.
                    Selection.DrawingInfo = await WS.S.GetDrawingInfoAsync(DrawingMasterID);
                }
                catch (Exception e)
                {
                    // Busy is cleared and TileIsReady stays false, so with a drawing selected
                    // ShowRetryButton becomes true. Retry calls this method again.
                    StatusLabel = e.Message.GetErrorText();
                    IsBusy = false;
                    ShowStatusLabel = true;
                    UpdateFloatBarLabelText();
                    return;
                }
            }
            // Tile loading starts here. Busy stays on until the view calls SetTileIsReady once the
            // tiles are shown.
            GetMapProperties(Selection.DrawingInfo?.URL);
            IsBusy = IsDrawingSelected;
            TileIsReady = false;
            UpdateFloatBarLabelText();
        }

        /// <summary>
        /// Returns false when there is no building or it has no BIM base id; otherwise the loader
        /// is asked.
        /// </summary>
        public bool FreeViewerDataReady(Action updateAvailable = null)
        {
            if (SelectedBuilding == null || SelectedBuilding.BIM_BuildingBaseID <= 0)
            {
                return false;
            }
            return global::Common.BimEngine.Loader.IsReady(WS.Bim, SelectedBuilding.BIM_BuildingBaseID, updateAvailable);
        }

        public void SetTileIsReady()
        {
            // Selection must be non-null here, because LocationType is read without a null check.
            TileIsReady = true;
            IsBusy = false;

            if (Selection.LocationType == LocationType.Location3D)
            {
                // A 3D location opens the 3D view as soon as the tiles are ready, without waiting
                // for the 3D command.
                Showing3D = true;
                Opening3D?.Invoke(this, EventArgs.Empty);
            }
            UpdateButtons();
            // Rooms are requested only after the tiles are ready, using the DrawingMasterID
            // current at this moment.
            GetRooms();
        }

        public async void GetRooms()
        {
            // Any failure is swallowed, so RoomsChanged is simply not raised and the drawing shows
            // without room polygons.
            try
            {
                GetRoomPolygonMeshResult result = await WS.S.GetRoomPolygonMeshAsync(DrawingMasterID);
                RoomsChanged?.Invoke(this, result);
            }
            catch (Exception)
            {
                // Do nothing
            }
        }


        void Retry()
        {
            SetDrawingData();
        }

        public async Task<List<RegistrationSign>> GetRegistrationItems()
        {
            // A pending 3D open yields no signs at all, which keeps the 2D drawing empty until 3D
            // takes over.
            if (Open3DOnReady)
            {
                return new List<RegistrationSign>();
            }
            var result = new List<RegistrationSign>();

            // A user with none of the three module accesses gets an empty list without any
            // request.
            if (!UserCache.Instance.Settings.HasPreventiveMaintenanceAccess
                && !UserCache.Instance.Settings.HasHelpdeskAccess
                && !UserCache.Instance.Settings.HasBuildingPartsAccess)
                return new List<RegistrationSign>(); // No registrations to request

            List<SignPosition> signPositions = null;
            // When online the server is asked, and a failed request gives an empty list instead of
            // falling back to the cache. When offline the per-floor cache supplies the positions.
            // SelectedFloor must be non-null on both paths.
            if (DependencyService.Get<IAppUtils>().IsInternetAvailable())
            {
                try
                {
                    signPositions = await WS.S.GetSignPositionsForFloorAsync(SelectedFloor.MasterID);
                }
                catch (Exception)
                {
                    signPositions = new List<SignPosition> { };
                }
            }
            else
            {
                signPositions = UserCache.Instance.SignPositionCache.GetSignPositionsForFloor(SelectedFloor.MasterID);
            }

            // Items still waiting in the outbox for this floor are added as extra signs. They get
            // the info colour and a translated "Sending" suffix, so unsent work appears on the
            // drawing. Only the outbox of the displayed type is read.
            if (ObjectTypeToDisplay == CalbedexFmObjectTypeEnum.Asset)
            {
                List<AssetMobile> assets = Outbox<AssetAction>.Instance.GetAllActions().Where(a => ((Serializable<AssetMobile>)a).Data.RelatedFloorMasterID == SelectedFloor.MasterID).Select(a => ((Serializable<AssetMobile>)a).Data).ToList();

                if (assets.Any())
                {
                    signPositions.AddRange(assets.Select(a => new SignPosition
                    {
                        DrawingMasterID = a.RelatedDrawingMasterID,
                        FloorMasterID = a.RelatedFloorMasterID,
                        MapX = a.MapX,
                        MapY = a.MapY,
                        Name = $"{a.Name} ({L.T("Sending")})",
                        ObjectType = CalbedexFmObjectTypeEnum.Asset,
                        Color = CalbedexUtil.InfoColorUint
                    }));
                }
            }
            if (ObjectTypeToDisplay == CalbedexFmObjectTypeEnum.Ticket)
            {

                List<TicketMobile> tickets = Outbox<TicketAction>.Instance.GetAllActions().Where(a => ((Serializable<TicketActionWrapper>)a).Data.TicketMobile.FloorMasterID == SelectedFloor.MasterID).Select(a => ((Serializable<TicketActionWrapper>)a).Data.TicketMobile).ToList();
                if (tickets.Any())
                {
                    signPositions.AddRange(tickets.Select(a => new SignPosition
                    {
                        DrawingMasterID = a.DrawingMasterID,
                        FloorMasterID = a.FloorMasterID,
                        MapX = a.MapX,
                        MapY = a.MapY,
                        Name = $"{a.Description} ({L.T("Sending")})",
                        ObjectType = CalbedexFmObjectTypeEnum.Ticket,
                        Color = CalbedexUtil.InfoColorUint
                    }));
                }
            }
            if (ObjectTypeToDisplay == CalbedexFmObjectTypeEnum.ServiceOrder)
            {
                List<WorkOrderMobile> serviceOrders = Outbox<WorkOrderAction>.Instance.GetAllActions().Where(a => ((Serializable<WorkOrderActionWrapper>)a).Data.WorkOrderMobile.FloorMasterID == SelectedFloor.MasterID).Select(a => ((Serializable<WorkOrderActionWrapper>)a).Data.WorkOrderMobile).ToList();
                if (serviceOrders.Any())
                {
                    signPositions.AddRange(serviceOrders.Select(a => new SignPosition
                    {
                        DrawingMasterID = a.DrawingMasterID,
                        FloorMasterID = a.FloorMasterID,
                        MapX = a.MapX,
                        MapY = a.MapY,
                        Name = $"{a.Name} ({L.T("Sending")})",
                        ObjectType = CalbedexFmObjectTypeEnum.ServiceOrder,
                        Color = CalbedexUtil.InfoColorUint
                    }));
                }
            }

            // Replaced on every call, so tap lookups always match the signs from the latest load.
            currentSignPositions = new List<SignPosition>();

            if (signPositions != null && signPositions.Count > 0)
            {
                foreach (var signposition in signPositions)
                {
                    // Only positions of the displayed type are kept. For example, a floor with 3
                    // tickets and 2 assets gives 3 signs when tickets are displayed.
                    if (signposition.ObjectType == ObjectTypeToDisplay)
                    {
                        currentSignPositions.Add(signposition);
                        result.Add(new RegistrationSign
                        {
                            Color = signposition.Color,
                            Position = new Double2(signposition.MapX, signposition.MapY),
                            Text = signposition.Name
                        });
                    }
                }
            }

            return result;
        }

        private void GetMapProperties(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;
            // The status label is hidden as soon as a URL exists, even before the tile properties
            // load.
            ShowStatusLabel = false;

            Show3DView = true;
            IFileSystem fileSystem = DependencyServiceFactory.FileSystem;

            // Each drawing URL is cached under the hash of that URL inside the customer's Tiles
            // folder, so different drawings never share a folder.
            string path = GetLocalDrawingPath(url);
            // A 70%-opaque white background covers the page while the properties load. It turns
            // transparent once a provider is set.
            PageStatusBackgroundColor = new Color(1, 1, 1, 0.7d);

            string mapProperties = Path.Combine(path, "MapProperties.xml");
            string imageProperties = Path.Combine(path, "ImageProperties.xml");

            // The local copy is used only when both property files exist. If either one is
            // missing, both are downloaded.
            if (fileSystem.FileExists(mapProperties) && fileSystem.FileExists(imageProperties))
            {
                try
                {
                    XElement mapXML = XElement.Load(fileSystem.OpenStreamRead(mapProperties));
                    XElement imageXML = XElement.Load(fileSystem.OpenStreamRead(imageProperties));

                    SetTileProvider(mapXML, imageXML, "file://" + path);
                    PageStatusBackgroundColor = Color.Transparent;
                }
                catch (Exception ex)
                {
                    CalbedexUtil.ReportError(ex);
                    // Delete the files
                    try
                    {
                        // Removing both files makes the FileExists check fail next time, so the
                        // next attempt downloads fresh copies instead of retrying the broken ones.
                        fileSystem.DeleteFile(mapProperties);
                        fileSystem.DeleteFile(imageProperties);
                    }
                    catch (Exception)
                    {
                        // Do nothing
                    }
                    SetDrawingError();
                }
            }
            else
            {
                // The download path uses the HTTPS form of the URL as the tile base.
                string cachepath = Utilities.HTTPSify(url);

                List<string> list = new List<string>
                {
                    $"{cachepath}/MapProperties.xml",
                    $"{cachepath}/ImageProperties.xml"
                };

                TileCache.Instance.GetOrDownload(list.ToList(), (e) =>
                {
                    SetDrawingError();
                }, (r) =>
                {
                    // Results come back in list order, so index 0 is the map properties file and
                    // index 1 is the image properties file.
                    XElement mapXML = XElement.Load(r[0].Stream);
                    XElement imageXML = XElement.Load(r[1].Stream);

                    SetTileProvider(mapXML, imageXML, cachepath);
                    PageStatusBackgroundColor = Color.Transparent;
                });
            }
        }

        private static string GetLocalDrawingPath(string url)
        {
            string hash = DependencyServiceFactory.AppUtils.HashMD5(url);
            return Path.Combine(GetLocalTilePath(), Utilities.SanitizePath(hash));
        }

        private static string GetLocalTilePath()
        {
            return Path.Combine(DependencyServiceFactory.FileSystem.CacheFolderPath, UserData.CustomerID, "Tiles");
        }

        void SetTileProvider(XElement mapXML, XElement imageXML, string baseUrl)
        {
            provider = ZoomifyTileProvider.CreateFromProperties(baseUrl, mapXML, imageXML);
            // Listeners receive the new provider. On the download path this runs inside the
            // TileCache success callback.
            ProviderChanged?.Invoke(this, provider);
        }

        /// <summary>
        /// Returns an empty list for any displayed type other than asset, service order or ticket.
        /// It relies on currentSignPositions from GetRegistrationItems.
        /// </summary>
        public List<DrawingCalloutItem> GetNearestRegistrations(CalbedexDouble2 tapPosition, Func<CalbedexDouble2, CalbedexDouble2> mapToCanvasSpace, double zoomLevel)
        {
            var result = new List<DrawingCalloutItem>();

            if (ObjectTypeToDisplay == CalbedexFmObjectTypeEnum.Asset)
            {
                // Only positions with a positive MasterID become callouts. The outbox entries
                // built in GetRegistrationItems set no MasterID in their initializers.
                var regs = DrawingUtilities.GetNearestRegistrations(currentSignPositions, tapPosition, mapToCanvasSpace, zoomLevel)
                                           .Where(s => s.MasterID > 0)
                                           .Select(s => new FMDrawingCalloutItem(s,
                                                new Command(()=>{
                                                    // Each callout's command captures its own sign
                                                    // position, so tapping a callout raises SignClicked
                                                    // for that sign.
                                                    SignClicked?.Invoke(this, s);
                                                }))
                        );
                result.AddRange(regs);
                return result;
            }
            else if (ObjectTypeToDisplay == CalbedexFmObjectTypeEnum.ServiceOrder)
            {
                var regs = DrawingUtilities.GetNearestRegistrations(currentSignPositions, tapPosition, mapToCanvasSpace, zoomLevel)
                                           .Where(s => s.MasterID > 0)
                                           .Select(s => new FMDrawingCalloutItem(s,
                                                new Command(() =>
                                                {
                                                    SignClicked?.Invoke(this, s);
                                                }))
                        );
                result.AddRange(regs);
                return result;
            }
            else if (ObjectTypeToDisplay == CalbedexFmObjectTypeEnum.Ticket)
            {
                var regs = DrawingUtilities.GetNearestRegistrations(currentSignPositions, tapPosition, mapToCanvasSpace, zoomLevel)
                                           .Where(s => s.MasterID > 0)
                                           .Select(s => new FMDrawingCalloutItem(s,
                                                new Command(() =>
                                                {
                                                    SignClicked?.Invoke(this, s);
                                                }))
                        );
                result.AddRange(regs);
                return result;
            }
            return result;
        }

        private void DispatchRegistrationChanged()
        {
            // Without a drawing in the selection there are no registrations to refresh, so no
            // event is raised.
            if (Selection?.Drawing == null)
                return;
            RegistrationsUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateFloatBarLabelText()
        {
            DrawingBreadcrumb = DrawingUtilities.GetFormattedBreadcrumbLabel(SelectedBuilding, SelectedFloor);
        }

        private void UpdateButtons()
        {
            // These are the two flags that depend on TileIsReady and IsBusy. They are re-raised
            // because other state changes can affect them.
            OnPropertyChanged("EnableRegistrationFilterButton");
            OnPropertyChanged("ShowRetryButton");
        }

        public void Open3DHandler()
        {
            // Cached model data is dropped when the selected building differs from the loaded one.
            // For example, with building 7 loaded and 9 selected it is cleared, and a null
            // Selection also clears it. LoadFreeViewer then loads again.
            if (_Loaded3DBuilding != Selection?.Building?.MasterID)
                FreeModelData = null;
            Showing3D = true;
            DispatchRegistrationChanged();
            Opening3D?.Invoke(this, EventArgs.Empty);
            // Without a 2D-to-3D mapping the 3D view is forced to full screen.
            if (Selection == null || Selection.Mapping == null)
            {
                ShowingFullScreen = true;
                UpdateButtons();
            }
        }

        void Close3DHandler()
        {
            Showing3D = false;
            DispatchRegistrationChanged();
            Closing3D?.Invoke(this, EventArgs.Empty);
        }

        void ToggleFullScreen()
        {
            ShowingFullScreen = !ShowingFullScreen;
            UpdateButtons();
            ToggledFullScreen?.Invoke(this, EventArgs.Empty);
        }

        public void FreeEngineReady(bool ready)
        {
            FreeModeSupported = ready;
            // If the engine reports ready while 3D is already showing, Opening3D is raised again
            // so the view can display the model.
            if (ready && Showing3D)
                Opening3D?.Invoke(this, EventArgs.Empty);
            UpdateButtons();
        }

        public void GetElementName(int renderColor, Action<string, AssetMobile, BIMElement> callback)
        {
            // The render colour serves as the element id. Name and external id are cleared first,
            // so stale values from a previous pick are gone while the lookup runs.
            Selection.ElementID = renderColor;
            Selection.ElementName = null;
            Selection.ElementExternalID = null;

            // Errors are ignored, so the callback runs only on success. Selection gets "BIM
            // element" as a fallback name, but the callback gets an empty string.
            WS.S.BeginCheckBIMElementID(Selection.Building.BIM_BuildingBaseID, renderColor, (e, x) => { }, (r) =>
            {
                Selection.ElementExternalID = r.UniqueID;
                Selection.ElementName = r.BIMElement?.Name ?? "BIM element";
                callback(r.BIMElement?.Name ?? "", r.AssetReport?.Asset, r.BIMElement);
            });
        }

        public void SetMapPosition(CalbedexDouble2? mapPosition)
        {
            if (_Selection == null)
                return;
            // This changes the selected object in place without replacing it, so the Selection
            // setter and SetDrawingData do not run.
            _Selection.MapPosition = mapPosition;
            if (Selection.MapPosition.HasValue && Selection.Mapping != null)
            {
                Selection.WorldPosition = Get3DPosition(Selection.MapPosition.Value);
            }
            else
            {
                // Without a map position or a mapping, any earlier world position is cleared
                // rather than left stale.
                Selection.WorldPosition = null;
            }
        }

        public CalbedexDouble3 Get3DPosition(CalbedexDouble2 mapPosition)
        {
            var world = Selection.Mapping.To3D(mapPosition);
            // The point is lifted 1.5 units. Model drawings with a level height also get that
            // height added. For example, a mapped Y of 0 with level height 3.2 gives 4.7, and a
            // non-model drawing gives 1.5.
            world.Y += 1.5;
            if (Selection.Floor.BIMLevelHeight.HasValue && Selection.Floor.DrawingType == DrawingFormatTypeEnum.Model)
                world.Y += Selection.Floor.BIMLevelHeight.Value;
            return world;
        }

        public void LoadFreeViewer(bool force = false)
        {
            // SelectedBuilding must be non-null. A reload happens when forced, when the building
            // changed or when no model data is held. Otherwise FreeViewerReady fires at once with
            // the cached data.
            if (force || SelectedBuilding.MasterID != _Loaded3DBuilding || FreeModelData == null)
            {
                // The building id is recorded before the asynchronous load completes. A second
                // call for the same building during the load therefore takes the first branch
                // again, because FreeModelData is still null.
                _Loaded3DBuilding = SelectedBuilding.MasterID;
                global::Common.BimEngine.Loader.Load(SelectedBuilding.BIM_BuildingBaseID, (lmd) =>
                {
                    FreeModelData = lmd;
                    FreeViewerReady?.Invoke(this, EventArgs.Empty);
                    UpdateButtons();
                }, (err) =>
                {
                    UpdateButtons();
                    // Resetting the id makes the next call load again even without force.
                    _Loaded3DBuilding = -1;
                    LoadFreeViewerFailed?.Invoke(this, EventArgs.Empty);
                });
            }
            else if (FreeModelData != null)
            {
                FreeViewerReady?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
