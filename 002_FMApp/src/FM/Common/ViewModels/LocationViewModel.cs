/*
 * Backs a map page for choosing a building, lot or position and for showing registration signs on
 * that map. The constructor copies the page settings, wires every command to a matching event, and
 * subscribes to the building and lot caches. Initialize must then run once to build the first map
 * entries, and DisposeViewModel must run to drop the cache subscriptions. Each cache change
 * recomputes IsBusy and, when no load blocks the page, rebuilds MapEntries from the caches the
 * selection type calls for. GetRegistrationItems loads signs for ObjectTypeToDisplay and keeps
 * them, so GetNearestRegistrations can turn a map tap into callouts.
 */
using Common.Caching;
using Common.Utilities;
using Common.ViewModels;
using Calbedex.Shared.Geometry2D;
using FM.Assets.Caching;
using FM.Common.Caching;
using FM.Common.Models;
using FMApp.Common.Models;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.Common.Helpers;
using FMApp.Common.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Common.Controls;
using Common.DependencyServices;
using Common.Caching.Synchronization;

namespace FM.Common.ViewModels
{
    public class LocationViewModel : ViewModelBase
    {
        private CancellationTokenSource lastCancelSource = null;
        private string loadingText;
        /// <summary>
        /// Chooses which caches feed MapEntries and how IsBusy is worked out; the constructor
        /// copies it from the settings' Type.
        /// </summary>
        public SelectLocationType SelectLocationType;
        /// <summary>
        /// Passed to the caches when listing map entries, and decides the wording of the Select*
        /// texts: Registration gives the "Report ..." variants.
        /// </summary>
        public LocationContext LocationContext;
        /// <summary>
        /// Read by LocationDetail, so it must be set before any binding reads that property; the
        /// constructor sets it first.
        /// </summary>
        public SelectLocationPageSettings Settings;


        /// <summary>
        /// Each ...Clicked event in this class is raised with null event args by its matching
        /// command built in the constructor; the view model does nothing else on a click.
        /// </summary>
        public event EventHandler MyLocationClicked;
        public ICommand MyLocationClickedCommand
        {
            get { return myLocationClickedCommand; }
            set
            {
                if (object.Equals(myLocationClickedCommand, value))
                    return;
                myLocationClickedCommand = value;
                OnPropertyChanged("MyLocationClickedCommand");
            }
        }
        ICommand myLocationClickedCommand;

        public event EventHandler ClearFilterClicked;
        public ICommand ClearFilterCommand
        {
            get { return clearFilterCommand; }
            set
            {
                if (object.Equals(clearFilterCommand, value))
                    return;
                clearFilterCommand = value;
                OnPropertyChanged("ClearFilterCommand");
            }
        }
        ICommand clearFilterCommand;

        public event EventHandler ListModeClicked;
        public ICommand ListModeClickedCommand
        {
            get { return listModeClickedCommand; }
            set
            {
                if (object.Equals(listModeClickedCommand, value))
                    return;
                listModeClickedCommand = value;
                OnPropertyChanged("ListModeClickedCommand");
            }
        }
        ICommand listModeClickedCommand;

        /// <summary>
        /// The four commands below are get-only and assigned once in the constructor, so they never
        /// raise a change notification.
        /// </summary>
        public event EventHandler SelectBuildingClicked;
        public ICommand SelectBuildingCommand
        {
            get;
        }

        public event EventHandler SelectLocationClicked;
        public ICommand SelectLocationCommand
        {
            get;
        }


        public event EventHandler CreateOnBuildingClicked;
        public ICommand CreateOnBuildingCommand
        {
            get;
        }

        public event EventHandler CreateOnLocationClicked;
        public ICommand CreateOnLocationCommand
        {
            get;
        }

        /// <summary>
        /// Read live from the user settings on every get, and no change notification is raised for
        /// it, so bindings are not told when the setting changes.
        /// </summary>
        public bool NoCreationAccess
        {
            get { return UserCache.Instance.Settings.NoCreationAccess; }
        }

        Building selectedBuilding;
        public Building SelectedBuilding
        {
            get { return selectedBuilding; }
            set
            {
                if (object.Equals(selectedBuilding, value))
                    return;
                selectedBuilding = value;
                // HasSelectedBuilding is derived from this field, so it is notified along with it.
                OnPropertyChanged("HasSelectedBuilding");
                OnPropertyChanged("SelectedBuilding");
            }
        }

     

        Double2? selectedPosition = null;
        public Double2? SelectedPosition
        {
            get { return selectedPosition; }
            set 
            {
                // Assigning null over null, or the same value again, returns early without any
                // notification.
                if (Object.Equals(selectedPosition, value))
                    return;
                selectedPosition = value;
                OnPropertyChanged("SelectedPosition");
                // LocationName is computed from this field, so it is notified together with the
                // flags.
                OnPropertyChanged("HasSelectedPosition");
                OnPropertyChanged("LocationName");
                OnPropertyChanged("LocationDetail");
            }
        }

        public string LoadingText
        {
            get { return loadingText; }
            set
            {
                if (string.Equals(loadingText, value))
                    return;
                loadingText = value;
                OnPropertyChanged("LoadingText");
            }
        }

        bool _locationAllowed;

        public bool LocationAllowed
        {
            get { return _locationAllowed; }
            set
            {
                if (_locationAllowed == value)
                    return;
                _locationAllowed = value;
                OnPropertyChanged("LocationAllowed");
            }
        }

        public event EventHandler RefreshClicked;
        public ICommand RefreshClickedCommand
        {
            get { return refreshClickedCommand; }
            set
            {
                if (object.Equals(refreshClickedCommand, value))
                    return;
                refreshClickedCommand = value;
                OnPropertyChanged("RefreshClickedCommand");
            }
        }
        ICommand refreshClickedCommand;


        public string LocationName
        {
            get
            {
                // How the position is formatted, including when it is null, is left to
                // FMUtilities.GetPositionString.
                return FMUtilities.GetPositionString(selectedPosition);
            }
        }

        public string LocationDetail
        {
            get
            {
                // The result is empty unless the page settings ask for the lot name and a lot is
                // selected; a lot whose Name is null also yields an empty string.
                if (!Settings.ShowSelectedLotName)
                {
                    return "";
                }
                if (SelectedLot != null)
                {
                    return SelectedLot.Name ?? "";
                }
                else
                {
                    return "";
                }
            }
        }

        public string LocationSelection
        {
            get
            {
                // With no lot selected the button offers to pick a position; SelectedLot's setter
                // notifies this property, so the text switches when a lot is chosen or cleared.
                if (SelectedLot == null)
                {
                    return SelectPositionText;
                }
                else
                {
                    return SelectLotText;
                }
            }
        }

        public bool HasSelectedBuilding
        {
            get { return SelectedBuilding != null; }
        }

        public bool HasSelectedPosition
        {
            get { return SelectedPosition.HasValue; }
        }
        Lot _SelectedLot;
        public Lot SelectedLot
        {
            get { return _SelectedLot; }
            set
            {
                // LocationDetail and LocationSelection both read this field, so both are notified
                // after it changes.
                if (object.Equals(_SelectedLot, value))
                    return;
                _SelectedLot = value;
                OnPropertyChanged("LocationDetail");
                OnPropertyChanged("SelectedLot");
                OnPropertyChanged("LocationSelection");
            }
        }

        /// <summary>
        /// Starts empty, so MapEntries is not null before the first rebuild.
        /// </summary>
        List<MapEntry> _MapEntries = new List<MapEntry>();

        public LocationViewModel(SelectLocationPageSettings settings)
        {
            Settings = settings;
            SelectLocationType = settings.Type;
            LocationContext = settings.LocationContext;
            
            PageTitle = L.T("Locations");

            MyLocationClickedCommand = new ClickCommand(() =>
            {
                MyLocationClicked?.Invoke(this, null);
            });
            ListModeClickedCommand = new ClickCommand(() =>
            {
                ListModeClicked?.Invoke(this, null);
            });
            SelectBuildingCommand = new ClickCommand(() =>
            {
                SelectBuildingClicked?.Invoke(this, null);
            });
            SelectLocationCommand = new ClickCommand(() =>
            {
                SelectLocationClicked?.Invoke(this, null);
            });
            RefreshClickedCommand = new ClickCommand(() =>
            {
                RefreshClicked?.Invoke(this, null);
            });
            // ClearFilterCommand is a plain Xamarin.Forms Command rather than a ClickCommand; both
            // kinds only raise the matching event.
            ClearFilterCommand = new Command(() =>
            {
                ClearFilterClicked?.Invoke(this, null);
            });
            CreateOnBuildingCommand = new ClickCommand(() =>
            {
                CreateOnBuildingClicked?.Invoke(this, null);
            });
            CreateOnLocationCommand = new ClickCommand(() =>
            {
                CreateOnLocationClicked?.Invoke(this, null);
            });
            FilterCommand = new ClickCommand(() =>
            {
                FilterClicked?.Invoke(this, null);
            });

            // Both caches share one handler. The cache singletons keep this view model reachable
            // until DisposeViewModel removes these subscriptions.
            BuildingCache.Instance.CacheChanged += OnCacheChanged;
            LotCache.Instance.CacheChanged += OnCacheChanged;

            // This only sets IsBusy and LoadingText; no entries are built until Initialize runs or
            // a cache changes.
            SetIsBusy();
        }

        /// <summary>
        /// Must be called after construction to build the first entry list; it goes down the same
        /// path as a cache change.
        /// </summary>
        public void Initialize()
        {
            OnCacheChanged();
        }

        /// <summary>
        /// The default arguments let this method serve both as the CacheChanged handler and as a
        /// direct call. MakeEntryList is skipped while busy, so entries are rebuilt only on a
        /// change that finds no cache blocking.
        /// </summary>
        private void OnCacheChanged(object sender = null, EventArgs e = null)
        {
            SetIsBusy();
            if (!IsBusy)
                MakeEntryList();

        }

        /// <summary>
        /// Builds a new list on every call, so the MapEntries setter, which compares references,
        /// always raises its notifications. Any and unknown types produce an empty list.
        /// </summary>
        private void MakeEntryList()
        {

            List<MapEntry> entries = new List<MapEntry>();
            switch (SelectLocationType)
            {
                case SelectLocationType.BuildingOrLot:
                    entries.AddRange(BuildingCache.Instance.GetMapEntries(this.LocationContext));
                    entries.AddRange(LotCache.Instance.GetMapEntries(this.LocationContext));
                    break;
                case SelectLocationType.Building:
                    entries.AddRange(BuildingCache.Instance.GetMapEntries(this.LocationContext));
                    break;
                case SelectLocationType.Lot:
                    entries.AddRange(LotCache.Instance.GetMapEntries(this.LocationContext));
                    break;
                case SelectLocationType.Any:
                    break;
                default:
                    break;
            }
            MapEntries = entries;
        }

        /// <summary>
        /// Decides whether the page shows its loading state and which text it shows. For
        /// BuildingOrLot a cache blocks only while it is updating with no data loaded yet. For
        /// example, a building refresh over data that is already loaded leaves IsBusy false, so the
        /// map keeps its entries, while the text still reads as loading buildings. The single-type
        /// cases block on any update, and unknown types leave both values unchanged.
        /// </summary>
        private void SetIsBusy()
        {
            switch (SelectLocationType)
            {
                case SelectLocationType.BuildingOrLot:
                    IsBusy = (BuildingCache.Instance.Updating && !BuildingCache.Instance.DataLoaded) || (LotCache.Instance.Updating && !LotCache.Instance.DataLoaded);
                    // The building text wins when both caches update at once; when neither
                    // updates, LoadingText keeps its earlier value.
                    if (BuildingCache.Instance.Updating)
                    {
                        LoadingText = L.T("Loading buildings..");
                    }
                    else if (LotCache.Instance.Updating)
                    {
                        LoadingText = L.T("Loading lots..");
                    }
                    break;
                case SelectLocationType.Building:
                    IsBusy = BuildingCache.Instance.Updating;
                    LoadingText = L.T("Loading buildings..");
                    break;
                case SelectLocationType.Lot:
                    IsBusy = LotCache.Instance.Updating;
                    LoadingText = L.T("Loading lots..");
                    break;
                case SelectLocationType.Any:
                    IsBusy = false;
                    LoadingText = "";
                    break;
                default:
                    break;
            }

        }

        public List<MapEntry> MapEntries
        {
            get { return _MapEntries; }
            set
            {
                // List<T> does not override Equals, so this is a reference check.
                if (object.Equals(_MapEntries, value))
                    return;
                _MapEntries = value;
                OnPropertyChanged("MapEntries");
                // The new list is passed as the event argument, so listeners need not read the
                // property back.
                MapEntriesChanged?.Invoke(this, value);
            }
        }

        public event EventHandler<List<MapEntry>> MapEntriesChanged;

        /// <summary>
        /// The three texts below differ only by LocationContext: Registration gives the report
        /// wording, and every other context gives the show or select wording.
        /// </summary>
        public string SelectBuildingText
        {
            get
            {
                if (this.LocationContext == LocationContext.Registration)
                    return L.T("Report in building");
                else
                    return L.T("Show building");
            }
        }

        public string SelectPositionText
        {
            get
            {
                if (this.LocationContext == LocationContext.Registration)
                    return L.T("Report on location");
                else
                    return L.T("Select location");
            }
        }

        public string SelectLotText
        {
            get
            {
                if (this.LocationContext == LocationContext.Registration)
                    return L.T("Report on location");
                else
                    return L.T("Select lot");
            }
        }

        /// <summary>
        /// Defaults to Cases. It decides which signs GetRegistrationItems keeps and which branch
        /// GetNearestRegistrations takes.
        /// </summary>
        public CalbedexFmObjectTypeEnum _objectTypeToDisplay = CalbedexFmObjectTypeEnum.Cases;
        public CalbedexFmObjectTypeEnum ObjectTypeToDisplay
        {
            get
            {
                return _objectTypeToDisplay;
            }
            set
            {
                if (_objectTypeToDisplay != value)
                {
                    _objectTypeToDisplay = value;
                    OnPropertyChanged("ObjectTypeToDisplay");
                    // RegistrationsUpdated is raised only here, after a real change, to signal
                    // that signs built for the old type are out of date.
                    RegistrationsUpdated?.Invoke(this, null);
                }
            }
        }


        string _FilterText = null;
        public string FilterText
        {
            get { return _FilterText; }
            set
            {
                if (string.Equals(_FilterText, value))
                    return;
                _FilterText = value;
                OnPropertyChanged("FilterText");
            }
        }

        string _FilterSubText = null;
        public string FilterSubText
        {
            get { return _FilterSubText; }
            set
            {
                if (string.Equals(_FilterSubText, value))
                    return;
                _FilterSubText = value;
                OnPropertyChanged("FilterSubText");
            }
        }


        public bool _showFilterButton = true;
        public bool ShowFilterButton
        {
            get
            {
                // The stored flag is ANDed with NoObjectAccess, so setting it to true still reads
                // false for users without object access; the setter compares the stored flag, not
                // this result.
                return _showFilterButton && !UserCache.Instance.Settings.NoObjectAccess;
            }
            set
            {
                if (_showFilterButton != value)
                {
                    _showFilterButton = value;
                    OnPropertyChanged("ShowFilterButton");
                    // TranslationY is notified from both filter setters.
                    OnPropertyChanged("TranslationY");
                }
            }
        }

        public bool _showFilterBar = false;
        public bool ShowFilterBar
        {
            get
            {
                return _showFilterBar && !UserCache.Instance.Settings.NoObjectAccess;
            }
            set
            {
                if (_showFilterBar != value)
                {
                    _showFilterBar = value;
                    // TranslationY is recomputed from ShowFilterBar, so it must be notified along
                    // with it.
                    OnPropertyChanged("ShowFilterBar");
                    OnPropertyChanged("TranslationY");
                }
            }
        }

        private int _buttonsPadding = 4;

        public int ButtonsPadding
        {
            get { return _buttonsPadding; }
            set
            {
                if (_buttonsPadding == value)
                    return;
                _buttonsPadding = value;
                OnPropertyChanged("ButtonsPadding");
            }
        }

        
        public event EventHandler FilterClicked;
        public ICommand FilterCommand
        {
            get { return filterCommand; }
            set
            {
                if (object.Equals(filterCommand, value))
                    return;
                filterCommand = value;
                OnPropertyChanged("FilterCommand");
            }
        }
        ICommand filterCommand;

        bool isReadOnly = false;
        public bool IsReadOnly
        {
            get { return isReadOnly; }
            set
            {
                if (isReadOnly == value)
                {
                    return;
                }
                isReadOnly = value;
                OnPropertyChanged(nameof(IsReadOnly));
                // Only the switch to read-only changes the title; setting the flag back to false
                // leaves the "Placement" title in place.
                if (value)
                {
                    PageTitle = L.T("Placement");
                }
            }
        }

        /// <summary>
        /// Returns 60 while ShowFilterBar is true, else 5. Because ShowFilterBar includes the
        /// access check, a user without object access always gets 5.
        /// </summary>
        public int TranslationY
        {
            get
            {
                if (ShowFilterBar)
                {
                    return 60;
                }
                return 5;
            }
        }
        
        public event EventHandler RegistrationsUpdated;

        public event EventHandler<SignPosition> SignClicked;
        /// <summary>
        /// Filled by GetRegistrationItems with the signs of the displayed type and read by
        /// GetNearestRegistrations. It stays null until a GetRegistrationItems call gets past the
        /// access check and the fetch.
        /// </summary>
        List<SignPosition> currentSignPositions;


        /// <summary>
        /// Returns an empty list when the user lacks preventive maintenance, helpdesk and building
        /// parts access alike. Otherwise it fetches sign positions from the web service when
        /// online, or from the local cache when offline. It then appends pending outbox items of
        /// the displayed type, labelled as sending, keeps only signs of that type, and turns each
        /// one into a map sign at its latitude and longitude.
        /// </summary>
        public async Task<List<RegistrationSign>> GetRegistrationItems()
        {
            var rv = new List<RegistrationSign>();
            if (!UserCache.Instance.Settings.HasPreventiveMaintenanceAccess && !UserCache.Instance.Settings.HasHelpdeskAccess && !UserCache.Instance.Settings.HasBuildingPartsAccess)
            {
                // This early return leaves currentSignPositions as it was.
                return new List<RegistrationSign>();
            }
            List<SignPosition> signPositions;
            if (DependencyService.Get<IAppUtils>().IsInternetAvailable())
            {
                try
                {
                    signPositions = await WS.S.GetSignPositionsForGPSAsync();
                }
                catch (Exception ex)
                {
                    // A failed fetch yields no signs and also leaves currentSignPositions
                    // unchanged.
                    return new List<RegistrationSign>();
                }
            }
            else
            {
                signPositions = UserCache.Instance.SignPositionCache.GetSignPositionsForGPS();
            }

            if (this.ObjectTypeToDisplay == CalbedexFmObjectTypeEnum.Asset)
            {
                // Queued asset actions are added as signs; those whose latitude is NaN are left
                // out.
                var assetActions = Outbox<AssetAction>.Instance.GetAllActions().Where(a => !double.IsNaN(a.Data.Latitude)).Select(a => a.Data);
                signPositions.AddRange(assetActions.Select(a => new SignPosition() { Latitude = a.Latitude, Longitude = a.Longitude, Name = string.Format("{0} ({1})", a.Name,L.T("Sending")) , ObjectType = CalbedexFmObjectTypeEnum.Asset, Color = CalbedexUtil.InfoColorUint }));
            }

            if (this.ObjectTypeToDisplay == CalbedexFmObjectTypeEnum.TicketIssue)
            {
                // Ticket latitudes are nullable here, so only tickets with a latitude value are
                // included.
                var ticketActions = Outbox<TicketAction>.Instance.GetAllActions().Where(a => a.Data.TicketMobile.Latitude.HasValue).Select(a => a.Data.TicketMobile);
                signPositions.AddRange(ticketActions.Select(a => new SignPosition() { Latitude = a.Latitude.Value, Longitude = a.Longitude.Value, Name = string.Format("{0} ({1})", a.Description, L.T("Sending")), ObjectType = CalbedexFmObjectTypeEnum.TicketIssue, Color = CalbedexUtil.InfoColorUint }));
            }

            if (this.ObjectTypeToDisplay == CalbedexFmObjectTypeEnum.Cases)
            {
                // add workorder to list
                var caseActions = Outbox<WorkOrderAction>.Instance.GetAllActions().Where(a => !double.IsNaN(a.Data.WorkOrderMobile.Latitude)).Select(a => a.Data.WorkOrderMobile);
                signPositions.AddRange(caseActions.Select(a => new SignPosition() { Latitude = a.Latitude, Longitude = a.Longitude, Name = string.Format("{0} ({1})", a.Name, L.T("Sending")), ObjectType = CalbedexFmObjectTypeEnum.Cases, Color = CalbedexUtil.InfoColorUint }));
            }


            // A new list is built on every call that gets this far, so taps are matched only
            // against the latest signs.
            currentSignPositions = new List<SignPosition>();

            if (signPositions!=null)
            {
                foreach (var s in signPositions)
                {
                    // Signs of every other object type are dropped, so the kept SignPosition list
                    // and the returned signs correspond one to one, in the same order.
                    if (s.ObjectType == this.ObjectTypeToDisplay)
                    {
                        currentSignPositions.Add(s);
                        rv.Add(new RegistrationSign() { Color = s.Color, Position = new Double2(s.Latitude, s.Longitude), Text = s.Name });
                    }
                }
            }

            return rv;
        }
        /// <summary>
        /// Packs a Xamarin.Forms Color, whose channels run from 0 to 1, into 0xAARRGGBB by scaling
        /// each channel to 0–255 and truncating. Opaque red (A 1, R 1, G 0, B 0) gives 0xFF000000 |
        /// 0x00FF0000 = 0xFFFF0000. The alpha shift makes a negative int, and the uint cast keeps
        /// the same bits.
        /// </summary>
        public static uint ColorToUInt(Color color)
        {
            return (uint)((int)(color.A * 255) << 24 | (int)(color.R * 255) << 16 | (int)(color.G * 255) << 8 | (int)(color.B * 255));
        }

        /// <summary>
        /// Asks DrawingUtilities for the signs in currentSignPositions nearest the tap, using the
        /// map-to-canvas projection and the zoom level. It keeps those with a MasterID above zero
        /// and wraps each in a callout whose command raises SignClicked with that sign. Asset,
        /// Cases and TicketIssue go through identical branches, and any other displayed type
        /// returns an empty list.
        /// </summary>
        public List<DrawingCalloutItem> GetNearestRegistrations(Double2 tapPosition, Func<Double2, Double2> mapToCanvasSpace, double zoomLevel)
        {
            var rv = new List<DrawingCalloutItem>();
            if (this.ObjectTypeToDisplay == CalbedexFmObjectTypeEnum.Asset)
            {
                // The lambda captures s, so the command of each callout reports its own sign.
                var registrations = DrawingUtilities.GetNearestRegistrations(currentSignPositions, tapPosition, mapToCanvasSpace, zoomLevel).Where(s => s.MasterID > 0).Select(s => new FMDrawingCalloutItem(s, new Command(() => { this.SignClicked?.Invoke(this, s); })));
                rv.AddRange(registrations);
                return rv;
            }
            if (this.ObjectTypeToDisplay == CalbedexFmObjectTypeEnum.Cases)
            {
                var registrations = DrawingUtilities.GetNearestRegistrations(currentSignPositions, tapPosition, mapToCanvasSpace, zoomLevel).Where(s => s.MasterID > 0).Select(s => new FMDrawingCalloutItem(s, new Command(() => { this.SignClicked?.Invoke(this, s); })));
                rv.AddRange(registrations);
                return rv;
            }
            if (this.ObjectTypeToDisplay == CalbedexFmObjectTypeEnum.TicketIssue)
            {
                var registrations = DrawingUtilities.GetNearestRegistrations(currentSignPositions, tapPosition, mapToCanvasSpace, zoomLevel).Where(s => s.MasterID > 0).Select(s => new FMDrawingCalloutItem(s, new Command(() => { this.SignClicked?.Invoke(this, s); })));
                rv.AddRange(registrations);
                return rv;
            }
            return rv;
        }


        /// <summary>
        /// Unsubscribes from both cache singletons, so they stop calling into this view model once
        /// it is disposed.
        /// </summary>
        public override void DisposeViewModel()
        {
            BuildingCache.Instance.CacheChanged -= OnCacheChanged;
            LotCache.Instance.CacheChanged -= OnCacheChanged;
        }
    }
}
