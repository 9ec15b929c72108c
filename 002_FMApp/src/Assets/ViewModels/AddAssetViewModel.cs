/*
 * Backs an add-or-edit asset form: it edits a copy of an asset, exposes bindable properties that
 * write through to that copy, and queues the result for sending. Picker properties such as
 * Classification, Disciplines, Building, Room, Lot and Product hold the chosen objects. Their
 * setters store master IDs on the copy and raise change notifications for the derived display
 * strings. Choosing a building or a map position clears placement fields belonging to the other,
 * updates the saved last work-order position in the user config and can set PlacementChanged. The
 * constructor fills the pickers from caches through SetMissingData. Send validates required
 * fields, reporting gaps through MissingFieldsHandler, then adds an AssetAction to the outbox, as
 * Delete does with a delete action.
 */
using FM.Assets.Caching;
using FM.Common.Caching;
using FM.Rooms.Caching;
using FM.Service;
using Common.Caching.Synchronization;
using Common.Models;
using Common.Utilities;
using Common.ViewModels;
using Calbedex.Shared.Geometry2D;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace FMApp.Assets.ViewModels
{
    /// <summary>
    /// View model for one asset form; it derives from ViewModelBase, which supplies the
    /// OnPropertyChanged and PageTitle members used here.
    /// </summary>
    public class AddAssetViewModel : ViewModelBase
    {
        /// <summary>
        /// Working copy that every setter edits; the constructor fills it, and only Send or Delete
        /// hand it on through the outbox.
        /// </summary>
        public AssetMobile Asset;

        public ICommand SendCommand
        {
            get => _SendCommand;
            private set
            {
                if (Equals(_SendCommand, value))
                    return;

                _SendCommand = value;
                OnPropertyChanged(nameof(SendCommand));
            }
        }

        public ICommand DeleteCommand
        {
            get => _DeleteCommand;
            private set
            {
                if (Equals(_DeleteCommand, value))
                    return;

                _DeleteCommand = value;
                OnPropertyChanged(nameof(DeleteCommand));
            }
        }

        private ICommand _SendCommand;
        private ICommand _DeleteCommand;
        /// <summary>
        /// Raised by DeleteCommand only; the command does not call Delete, so the subscriber
        /// decides whether to run Delete.
        /// </summary>
        public event EventHandler DeleteClicked;

        /// <summary>
        /// Raised at the end of Send, after the asset action was queued; it is not raised when
        /// validation fails.
        /// </summary>
        public event EventHandler SendHandler;
        /// <summary>
        /// Carries the translated names of missing required fields collected by ValidateForm; it is
        /// raised only when that list is non-empty.
        /// </summary>
        public event EventHandler<List<string>> MissingFieldsHandler;
        /// <summary>
        /// Raised from the Classification setter, including when it becomes null because a lookup
        /// found nothing.
        /// </summary>
        public event EventHandler<ClassificationMobile> ClassificationChanged;
        /// <summary>
        /// Raised from the Disciplines setter, including when the lazy lookup in DisciplineName
        /// assigns it.
        /// </summary>
        public event EventHandler<List<DisciplineMobile>> DisciplinesChanged;

        public string Name
        {
            get => Asset?.Name;
            set
            {
                // Ordinal comparison, so a change of case counts as a new value; with no Asset the
                // value is dropped and no notification is raised.
                if (string.Equals(Name, value, StringComparison.Ordinal))
                    return;

                if (Asset != null)
                {
                    Asset.Name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public string Description
        {
            // A null Asset or description reads as an empty string, so the setter treats null and
            // "" as equal and does not store "" over null.
            get => Asset?.Description ?? "";
            set
            {
                if (string.Equals(Description, value, StringComparison.Ordinal))
                    return;

                if (Asset != null)
                {
                    Asset.Description = value;
                    OnPropertyChanged(nameof(Description));
                }
            }
        }

        public int ClassificationMasterID
        {
            get => Asset?.ClassificationMasterID ?? 0;
            set
            {
                if (ClassificationMasterID == value)
                    return;

                Asset.ClassificationMasterID = value;
                // Looks the ID up in the classification cache; an ID with no match, or a missing
                // cache list, sets Classification to null, which still raises
                // ClassificationChanged if it was non-null before.
                Classification = UserCache.Instance.AssetHierarchyCache.Classifications?.FirstOrDefault(x => x.MasterID == Asset.ClassificationMasterID);
                OnPropertyChanged(nameof(ClassificationMasterID));
            }
        }
        private ClassificationMobile _Classification;
        public ClassificationMobile Classification
        {
            get => _Classification;
            set
            {
                if (Equals(_Classification, value))
                    return;

                _Classification = value;
                OnPropertyChanged(nameof(Classification));
                OnPropertyChanged(nameof(ClassificationName));
                ClassificationChanged?.Invoke(this, Classification);
            }
        }

        public string ClassificationName
        {
            get
            {
                // A missing asset, ID 0, or an ID whose classification was not found all give
                // empty text. Example: Code "A1" and Name "Pump" give "A1 Pump"; a blank code
                // gives just "Pump".
                if (Asset?.ClassificationMasterID == null || Asset.ClassificationMasterID == 0 || Classification == null)
                    return "";

                var result = "";
                if (!string.IsNullOrWhiteSpace(Classification.Code))
                    result = Classification.Code + " ";
                result += Classification.Name;
                return result;
            }
        }

        public List<int> DisciplineMasterIDs
        {
            // With no Asset the getter returns a new empty list on each read, so additions made to
            // it are not stored.
            get => Asset?.DisciplineMasterIDs ?? new List<int>();
            set
            {
              // List equality here is by reference: assigning the same list instance does nothing,
              // while a new list holding the same IDs is stored and resolved again.
              if (Equals(DisciplineMasterIDs, value))
                return;

              Asset.DisciplineMasterIDs = value;
              // Resolves only the IDs present in the discipline cache; unknown IDs are absent from
              // Disciplines and from DisciplineName.
              Disciplines = UserCache.Instance.AssetHierarchyCache.Disciplines?.Where(x => Asset.DisciplineMasterIDs.Contains(x.MasterID)).ToList();
              OnPropertyChanged(nameof(DisciplineMasterIDs));
              OnPropertyChanged(nameof(DisciplineName));
            }
        }

        private List<DisciplineMobile> _Disciplines;
        public List<DisciplineMobile> Disciplines
        {
            get => _Disciplines;
            set
            {
                if (Equals(_Disciplines, value))
                    return;

                _Disciplines = value;
                OnPropertyChanged(nameof(Disciplines));
                OnPropertyChanged(nameof(DisciplineName));
                DisciplinesChanged?.Invoke(this, Disciplines);
            }
        }

        public string DisciplineName
        {
            get
            {
                // An empty or missing ID list shows the translated "No disciplines" rather than an
                // empty string.
                if (Asset?.DisciplineMasterIDs == null || Asset?.DisciplineMasterIDs.Count() == 0)
                    return L.T("No disciplines");

                // Lazily resolves the disciplines on first read; assigning through the property
                // raises DisciplinesChanged and property notifications from inside this getter.
                if (Disciplines == null)
                    Disciplines = UserCache.Instance.AssetHierarchyCache.Disciplines?.Where(x => Asset.DisciplineMasterIDs.Contains(x.MasterID)).ToList();

                var result = "";
                var separator = "";
                // Joins names with "; " and no trailing separator: disciplines named Electrical
                // and Plumbing give "Electrical; Plumbing".
                foreach (var d in Disciplines ?? new List<DisciplineMobile>())
                {
                    result += separator + d.Name;
                    separator = "; ";
                }

                return result;
            }
        }

        private BuildingInfo _Building;
        public BuildingInfo Building
        {
            get => _Building;
            set
            {
                if (Equals(_Building, value))
                    return;

                if (Asset == null)
                    return;

                // Choosing a real building drops any map placement: the saved last work-order
                // position is reset to (0, 0) and persisted, and the asset's latitude and
                // longitude are zeroed. A null building or one with MasterID 0 skips this.
                if (value?.MasterID > 0)
                {
                    UserCache.Instance.Config.LastWorkOrderPlacedOnPosition = false;
                    UserCache.Instance.Config.LastWorkOrderPosition = new Double2(0, 0);
                    UserCache.Instance.Config.Save();
                    Asset.Latitude = 0;
                    Asset.Longitude = 0;
                }
                _Building = value;
                OnPropertyChanged(nameof(Building));
                var newBuildingMasterID = value?.MasterID ?? 0;
                // Compares against the stored ID, not the previous object, so picking another
                // instance of the same building keeps the room.
                var changed = Asset.RelatedBuildingMasterID != newBuildingMasterID;
                Asset.RelatedBuildingMasterID = newBuildingMasterID;
                Asset.BuildingName = newBuildingMasterID == 0 ? null : value.Name;
                if (changed)
                {
                    // A different building invalidates the room, so the room ID is cleared and the
                    // placement marked changed; the building, room and ShowRoom texts are
                    // refreshed.
                    Asset.RelatedRoomMasterID = 0;
                    Asset.PlacementChanged = true;
                    OnPropertyChanged(nameof(BuildingName));
                    OnPropertyChanged(nameof(RoomName));
                    OnPropertyChanged(nameof(ShowRoom));
                }
            }
        }

        private RoomMobile _Room;
        public RoomMobile Room
        {
            get => _Room;
            set
            {
                if (Equals(_Room, value))
                    return;

                if (Asset == null)
                    return;

                // Once set, PlacementChanged stays true; a null room compares as different from
                // any stored ID, so clearing the room also flags a change.
                Asset.PlacementChanged = Asset.RelatedRoomMasterID != value?.MasterID || Asset.PlacementChanged;

                _Room = value;
                OnPropertyChanged(nameof(Room));
                Asset.RelatedRoomMasterID = value?.MasterID ?? 0;
                // The room name is kept only when the stored ID is non-zero, so a room with
                // MasterID 0 is recorded as no room.
                Asset.RoomName = Asset.RelatedRoomMasterID == 0 ? null : value?.Name;
                OnPropertyChanged(nameof(RoomName));
            }
        }

        private Double2? _Position;
        public Double2? Position
        {
            get => _Position;
            set
            {
                if (Equals(_Position, value))
                    return;

                if (Asset == null)
                    return;

                _Position = value;
                // ShowRoom depends on Position, so it is refreshed together with Position and the
                // room text.
                OnPropertyChanged(nameof(ShowRoom));
                OnPropertyChanged(nameof(Position));
                if (value != null)
                {
                    Asset.PlacementChanged = (Asset.MapX != value.Value.X && Asset.MapY != value.Value.Y) || Asset.PlacementChanged;
                    Asset.MapX = value.Value.X;
                    Asset.MapY = value.Value.Y;
                }
                else
                {
                    // Clearing the floor-plan position stores 0 for both coordinates;
                    // SetMissingData treats a 0 coordinate as no position.
                    Asset.MapX = 0;
                    Asset.MapY = 0;
                }
                
                OnPropertyChanged(nameof(RoomName));
            }
        }

        private int _FloorMasterID;
        public int FloorMasterID
        {
            get => _FloorMasterID;
            set
            {
                if (_FloorMasterID == value)
                    return;

                if (Asset == null)
                    return;

                // Any actual change of floor marks the placement changed; the floor ID is written
                // only to the asset.
                Asset.RelatedFloorMasterID = value;
                Asset.PlacementChanged = true;
                _FloorMasterID = value;
                OnPropertyChanged(nameof(FloorMasterID));
            }
        }

        private Double2? _MapPosition;
        public Double2? MapPosition
        {
            get => _MapPosition;
            set
            {
                if (Equals(_MapPosition, value))
                    return;
                if (Asset == null)
                    return;

                _MapPosition = value;
                OnPropertyChanged(nameof(MapPosition));
                if (value != null)
                {
                    // A map position is remembered and saved in the user config as the last
                    // work-order position. It replaces the asset's building, room, drawing and
                    // floor IDs and the floor-plan Position. X is stored as Latitude and Y as
                    // Longitude.
                    UserCache.Instance.Config.LastWorkOrderPlacedOnPosition = true;
                    UserCache.Instance.Config.LastWorkOrderPosition = value.Value;
                    UserCache.Instance.Config.Save();
                    Asset.RelatedRoomMasterID = 0;
                    Asset.RelatedBuildingMasterID = 0;
                    Asset.RelatedDrawingMasterID = 0;
                    Asset.RelatedFloorMasterID = 0;
                    // Setting Position to null also zeroes MapX and MapY through that setter.
                    Position = null;
                    Asset.PlacementChanged = (Asset.Latitude != value.Value.X && Asset.Latitude != value.Value.Y) || Asset.PlacementChanged;
                    Asset.Latitude = value.Value.X;
                    Asset.Longitude = value.Value.Y;
                }
                else
                {
                    // Removing the map position resets the saved last position to (0, 0) and
                    // zeroes the asset's latitude and longitude.
                    UserCache.Instance.Config.LastWorkOrderPlacedOnPosition = false;
                    UserCache.Instance.Config.LastWorkOrderPosition = new Double2(0, 0);
                    UserCache.Instance.Config.Save();
                    Asset.PlacementChanged = (Asset.Latitude != 0 && Asset.Latitude != 0) || Asset.PlacementChanged;
                    Asset.Latitude = 0;
                    Asset.Longitude = 0;
                }

                // LotName combines lot and map position, so it is refreshed whenever either one
                // changes.
                OnPropertyChanged(nameof(LotName));
            }
        }

        private Lot _Lot;
        public Lot Lot
        {
            get => _Lot;
            set
            {
                if (Equals(_Lot, value))
                    return;

                // Picking a lot while a map position exists marks that position again as the last
                // placed work-order position in the config.
                if (value != null)
                {
                    if (MapPosition != null)
                    {
                        UserCache.Instance.Config.LastWorkOrderPlacedOnPosition = true;
                        UserCache.Instance.Config.LastWorkOrderPosition = MapPosition.Value;
                    }
                }

                _Lot = value;
                OnPropertyChanged(nameof(LotName));
                OnPropertyChanged(nameof(Lot));
                // Clearing the lot stores 0; any assignment that reaches here marks the placement
                // changed.
                Asset.RelatedLotMasterID = value?.MasterID ?? 0;
                Asset.PlacementChanged = true;
                OnPropertyChanged(nameof(LotName));
            }
        }

        public string LotName
        {
            get
            {
                var result = "";
                // Four cases. No lot with a map position gives "Placed on map: " plus the
                // position, and neither gives empty text. A lot alone gives "Lot (Estate)", and
                // both give the position followed by "Lot (Estate)". A lot counts as absent when
                // its stored ID is not positive or Lot is null.
                if ((Asset.RelatedLotMasterID <= 0 || Lot == null) && MapPosition != null)
                    return $"{L.T("Placed on map")}: {FMUtilities.GetPositionString(MapPosition)}";
                if ((Asset.RelatedLotMasterID <= 0 || Lot == null) && MapPosition == null)
                    return "";

                if (Asset.RelatedLotMasterID > 0 && MapPosition == null)
                    result = $"{Lot.Name} ({Lot.EstateName})";
                else
                    result = $"{FMUtilities.GetPositionString(MapPosition)} {Lot.Name} ({Lot.EstateName})";
                return result;
            }
            set
            {
                // Keeps no value: the setter only raises a change notification when the given text
                // differs from the computed one, so bindings read it again.
                if (string.Equals(LotName, value, StringComparison.Ordinal))
                    return;
                OnPropertyChanged(nameof(LotName));
            }
        }

        public bool ShowRoom
        {
            get
            {
                // The room picker is shown when a building is linked or a floor-plan position
                // exists.
                if (Asset.RelatedBuildingMasterID > 0)
                    return true;
                return Position != null;
            }
        }

         private ObservableCollection<PhotoFile> photos;

        public ObservableCollection<PhotoFile> Photos
        {
            get => photos;
            set
            {
                if (Equals(photos, value))
                    return;

                photos = value;
                OnPropertyChanged(nameof(Photos));

            }
        }

        public List<LayerFieldMobile> LayerFields
        {
            get
            {
                // Recomputed on every read from the current classification: the hierarchy cache
                // gives the field IDs for it, and the layer field cache resolves them for the
                // Equipment object type.
                var lfIDs = UserCache.Instance.AssetHierarchyCache.GetLayerFieldsForClassification(Asset.ClassificationMasterID);
                return LayerFieldCache.Instance.GetLayerFields(CalbedexFmObjectTypeEnum.Equipment, lfIDs);
            }
        }

        public DateTime? InstallDate
        {
            get => Asset.InstallationDate;
            set
            {
                if (Asset == null)
                    return;

                Asset.InstallationDate = value;
                OnPropertyChanged(nameof(InstallDate));
                // WarrantyStartDate falls back to the install date, so it is refreshed too.
                OnPropertyChanged(nameof(WarrantyStartDate));
            }
        }

        public DateTime? WarrantyStartDate
        {
            // Without its own start date the warranty starts at installation; RemainingWarranty
            // reads only the asset's own start date, not this fallback.
            get => Asset.WarrantyStartDate == null ? InstallDate : Asset.WarrantyStartDate;
            set
            {
                if (Asset == null)
                    return;

                Asset.WarrantyStartDate = value;
                OnPropertyChanged(nameof(WarrantyStartDate));
                OnPropertyChanged(nameof(RemainingWarranty));
            }
        }

        public DateTime? WarrantyEndDate
        {
            get => Asset.WarrantyEndDate;
            set
            {
                if (Asset == null)
                    return;

                Asset.WarrantyEndDate = value;
                OnPropertyChanged(nameof(WarrantyEndDate));  
                OnPropertyChanged(nameof(RemainingWarranty));
            }
        }

        public string RemainingWarranty
        {
            get
            {
                var result = "";
                // An explicit end date wins. Otherwise the product's warranty, in whole years, is
                // added to the asset's own warranty start date and a fixed suffix is appended.
                // With neither, or with no own start date, the text is empty.
                if (WarrantyEndDate != null)
                    result = GetYearsAndMonths(WarrantyEndDate.Value);
                else if (Product?.Warranty > 0)
                {
                    if (Asset.WarrantyStartDate != null)
                        result = GetYearsAndMonths(Asset.WarrantyStartDate.Value.AddYears(Product.Warranty)) + " (fra produkt)";
                }

                return result;
            }
        }

        private ProductMobile _Product;
        public ProductMobile Product
        {
            get => _Product;
            set
            {
                if (Equals(_Product, value))
                    return;

                if (Asset == null)
                    return;

                _Product = value;
                OnPropertyChanged(nameof(Product));
                var newValue = value?.MasterID ?? 0;
                // Dependent texts are refreshed only when the product ID actually changes; a
                // product with MasterID 0 is stored as no product.
                var triggerRefresh = Asset.ProductMasterID != newValue;
                Asset.ProductMasterID = newValue;
                Asset.Product = newValue == 0 ? null : value;

                if (triggerRefresh)
                {
                    OnPropertyChanged(nameof(ProductName));
                    OnPropertyChanged(nameof(WarrantyStartDate));
                    OnPropertyChanged(nameof(WarrantyEndDate));
                    OnPropertyChanged(nameof(RemainingWarranty));
                }
            }
        }

        public string ProductName
        {
            get => _Product?.Name ?? "";
        }

        private string _MeterNumber;
        public string MeterNumber
        {
            get => _MeterNumber;
            set
            {
                if (string.Equals(_MeterNumber, value, StringComparison.Ordinal))
                    return;

                // Meter fields are written only when the asset has a meter; otherwise the value is
                // dropped without notification.
                if (Asset.Meter == null)
                    return;

                Asset.Meter.MeterNumber = value;
                _MeterNumber = value;
                OnPropertyChanged(nameof(MeterNumber));
            }
        }

        private string _MeterDeliveryID;
        public string MeterDeliveryID
        {
            get => _MeterDeliveryID;
            set
            {
                if (string.Equals(_MeterDeliveryID, value, StringComparison.Ordinal))
                    return;

                if (Asset.Meter == null)
                    return;

                Asset.Meter.DeliveryID = value;
                _MeterDeliveryID = value;
                OnPropertyChanged(nameof(MeterDeliveryID));
            }
        }

        private string _MeterUnit;
        public string MeterUnit
        {
            get => _MeterUnit;
            set
            {
                if (string.Equals(_MeterUnit, value, StringComparison.Ordinal))
                    return;
                if (Asset.Meter == null)
                    return;

                // Enum.Parse expects an enum member name and throws for null or an unknown name.
                // The field then holds a translated abbreviation for the unit rather than the name
                // passed in, so the getter returns display text.
                var parsedValue = (EnergyMobileUnitEnum) Enum.Parse(typeof (EnergyMobileUnitEnum), value);
                Asset.Meter.Unit = parsedValue;
                switch (parsedValue)
                {
                    case EnergyMobileUnitEnum.Kwh:
                        _MeterUnit = L.T("Kilowatt hours (abbr)");
                        OnPropertyChanged(nameof(MeterUnit));
                        break;
                    case EnergyMobileUnitEnum.LiterOil:
                        _MeterUnit = L.T("Liter oil (abbr)");
                        OnPropertyChanged(nameof(MeterUnit));
                        break;
                    case EnergyMobileUnitEnum.M3Water:
                        _MeterUnit = L.T("Cubic meter water (abbr)");
                        OnPropertyChanged(nameof(MeterUnit));
                        break;
                    case EnergyMobileUnitEnum.Mwh:
                        _MeterUnit = L.T("Megawatt hours (abbr)");
                        OnPropertyChanged(nameof(MeterUnit));
                        break;
                    case EnergyMobileUnitEnum.M3Gas:
                        _MeterUnit = L.T("Cubic meter natural gas (abbr)");
                        OnPropertyChanged(nameof(MeterUnit));
                        break;
                    // Undefined and any other value both show empty text.
                    case EnergyMobileUnitEnum.Undefined:
                        _MeterUnit = "";
                        OnPropertyChanged(nameof(MeterUnit));
                        break;
                    default:
                        _MeterUnit = "";
                        OnPropertyChanged(nameof(MeterUnit));
                        break;
                }
            }
        }

        /// <summary>
        /// 99999 is only this field's starting value; Asset.Meter.OverflowValue is written only
        /// when a different value is set.
        /// </summary>
        private int _MeterOverflow = 99999;
        public int MeterOverflow
        {
            get => _MeterOverflow;
            set
            {
                if (_MeterOverflow == value)
                    return;

                if (Asset.Meter == null)
                    return;

                Asset.Meter.OverflowValue = value;
                _MeterOverflow = value;
                OnPropertyChanged(nameof(MeterOverflow));
            }
        }

        public string BuildingName
        {
            get
            {
                // Text is "Name - Address", or empty when no building is linked or no building
                // object is loaded.
                if (Asset.RelatedBuildingMasterID <= 0 || Building == null)
                    return "";
                return $"{Building.Name} - {Building.Address}";
            }
        }

        public string RoomName
        {
            get
            {
                // When a room ID is stored but no room object is loaded, the room is looked up
                // lazily; this needs Building, whose MasterID selects what the cache refreshes.
                if (Asset.RelatedRoomMasterID > 0 && Room == null)
                {
                    if (Building != null)
                    {
                        // If the cache has no room, _Room is already null, so the setter returns
                        // at its equality check and the stored room ID survives.
                        Room = RoomReportCache.Instance.GetRoom(Asset.RelatedRoomMasterID);
                        if (Room == null)
                        {
                            // The flag keeps repeated reads from subscribing RoomsUpdated more
                            // than once while a refresh is pending; meanwhile the text is a
                            // translated "Retrieving room..".
                            if (!waitingForRoom)
                            {
                                waitingForRoom = true;
                                RoomReportCache.Instance.CacheChanged += RoomsUpdated;
                                RoomReportCache.Instance.UpdatePlacement(Building.MasterID);
                                RoomReportCache.Instance.Update();
                            }

                            return L.T("Retrieving room") + "..";
                        }
                    }
                }


                // Without a loaded room, a floor-plan position gives a fixed placed-on-floor-plan
                // text and otherwise the text is empty; with a room it reads "Name (area) -
                // floor".
                if (Asset.RelatedRoomMasterID <= 0 || Room == null)
                {
                    if (Position != null)
                        return L.T("Placed on floor plan.");
                }

                if (Asset.RelatedRoomMasterID <= 0 || Room == null)
                {
                    if (Position == null)
                        return "";
                }

                return $"{Room.Name} ({Room.AreaText}) - {Room.FloorText}";
            }
        }

        private bool waitingForRoom;

        /// <summary>
        /// Unsubscribes first, then loads the room by the stored ID, refreshes the room text and
        /// clears the flag so a later read can start another refresh.
        /// </summary>
        private void RoomsUpdated(object sender, EventArgs e)
        {
            RoomReportCache.Instance.CacheChanged -= RoomsUpdated;
            Room = RoomReportCache.Instance.GetRoom(Asset.RelatedRoomMasterID);
            OnPropertyChanged(nameof(RoomName));
            waitingForRoom = false;
        }

        /// <summary>
        /// The isNewAsset flag only chooses the translated page title.
        /// </summary>
        public AddAssetViewModel(AssetMobile asset, bool isNewAsset)
        {
            var serializer = new Serializer();
            // Serializes and deserializes the passed asset, so the form edits the rebuilt object
            // rather than the caller's instance.
            Asset = serializer.Deserialize<AssetMobile>(serializer.Serialize(asset));
            // Product is taken from the passed asset, and the setter writes its MasterID back onto
            // the copy.
            Product = asset.Product;

            Photos = new ObservableCollection<PhotoFile>();
            SendCommand = new Command(Send);
            DeleteCommand = new Command(() => { DeleteClicked?.Invoke(this, EventArgs.Empty); });
            PageTitle = isNewAsset ? L.T("Create asset") : L.T("Edit asset");

            // Runs last, after Asset is set, so the lookups can read its IDs.
            SetMissingData();
        }

        /// <summary>
        /// Same as the other constructor, and also keeps the given report in a field.
        /// </summary>
        public AddAssetViewModel(AssetMobile asset, bool isNewAsset, ViewReport report) : this(asset, isNewAsset)
        {
            this.report = report;
        }

        private ViewReport report;

        /// <summary>
        /// Resolves stored IDs into picker objects from the caches, and the order matters. A
        /// building with a positive MasterID zeroes Latitude and Longitude, so the map position
        /// check after it finds zero for such assets. A map position that does survive clears the
        /// asset's building, room, drawing and floor IDs and Position.
        /// </summary>
        private void SetMissingData()
        {
            if (Asset == null) return;
            if (Asset?.ClassificationMasterID > 0)
            {
                Classification = UserCache.Instance.AssetHierarchyCache.Classifications?.FirstOrDefault(x => x.MasterID == Asset.ClassificationMasterID);
                // ClassificationMasterID already equals the stored ID, so this assignment returns
                // at its equality check; Classification is set directly above.
                ClassificationMasterID = Asset.ClassificationMasterID;
            }
            if (Asset?.RelatedBuildingMasterID > 0) Building = BuildingCache.Instance.GetBuilding(Asset.RelatedBuildingMasterID);
            if (Asset?.RelatedRoomMasterID > 0) Room = RoomReportCache.Instance.GetRoom(Asset.RelatedRoomMasterID);
            // A coordinate that is NaN or 0 on either axis counts as no floor-plan position.
            if (!double.IsNaN(Asset.MapX) && !double.IsNaN(Asset.MapY) && Asset.MapY != 0 && Asset.MapX != 0)
                Position = new Double2(Asset.MapX, Asset.MapY);
            if (!double.IsNaN(Asset.Latitude) && !double.IsNaN(Asset.Longitude) && Asset.Latitude != 0 && Asset.Longitude != 0)
                MapPosition = new Double2(Asset.Latitude, Asset.Longitude);
            if (Asset.RelatedLotMasterID > 0)
                Lot = LotCache.Instance.GetLot(Asset.RelatedLotMasterID);
        }


        /// <summary>
        /// Describes the time from today to the end date in years, months and days; a past end
        /// date, or one that falls today, returns a fixed translated text instead.
        /// </summary>
        private static string GetYearsAndMonths(DateTime warrantyEndDate)
        {
            DateTime today = DateTime.Now;
            if (today.Date > warrantyEndDate.Date)
                return L.T("Warranty expired");
            if (today.Date == warrantyEndDate.Date)
                return L.T("Warranty expires today");

            // Both dates first move back one day at a time until the end date leaves its month: an
            // end on the 20th moves both back 20 days, leaving the end on the previous month's
            // last day.
            DateTime warrantyStartDate = today;

            int currentMonth = warrantyEndDate.Month;
            while (currentMonth == warrantyEndDate.Month)
            {
                warrantyStartDate = warrantyStartDate.AddDays(-1);
                warrantyEndDate = warrantyEndDate.AddDays(-1);
            }

            int years = 0;
            int months = 0;
            int days = 0;

            // Counts years by stepping the end back a year while it is still on or after the
            // start, then undoes the last step that passed it.
            while (warrantyEndDate.CompareTo(warrantyStartDate) >= 0)
            {
                years++;
                warrantyEndDate = warrantyEndDate.AddYears(-1);
            }

            warrantyEndDate = warrantyEndDate.AddYears(1);
            years--;
            currentMonth = warrantyEndDate.Month;

            // Then steps back day by day. Each time the end enters an earlier month while still on
            // or after the start, months goes up and days restarts at 0, so days ends as the count
            // within the last partial month.
            while (warrantyEndDate.CompareTo(warrantyStartDate) >= 0)
            {
                days++;
                warrantyEndDate = warrantyEndDate.AddDays(-1);

                if (warrantyEndDate.CompareTo(warrantyStartDate) >= 0 && currentMonth != warrantyEndDate.Month)
                {
                    months++;
                    days = 0; 
                    currentMonth = warrantyEndDate.Month;
                }
            }

            // Singular is used for exactly 1; parts equal to 0 are left out and the rest are
            // joined with ", ".
            var yearsString = years.ToString() + " " + (years > 1 ? L.T("years") : L.T("year"));
            var monthsString = months.ToString() + " " + (months > 1 ? L.T("months") : L.T("month"));
            var daysString = days.ToString() + " " + (days > 1 ? L.T("days") : L.T("day"));


            return (years > 0 ? yearsString : "") + (years > 0 && months > 0 ? ", " : "") + (months > 0 ? monthsString : "") + (months > 0 && days > 0 || years > 0 && days > 0 ? ", " : "") + (days > 0 ? daysString : "");
        }

        private void Send()
        {
            // On a validation failure the asset is not queued; ValidateForm has already raised
            // MissingFieldsHandler.
            if (!ValidateForm())
                return;

            // Saves the classification to the config as the last used one.
            UserCache.Instance.Config.LastUsedClassificationMasterID = Asset.ClassificationMasterID;
            UserCache.Instance.Config.Save();
            // Each PhotoFile is sent as its edited image bytes in a new MobilePhoto.
            Asset.Photos = photos.Select(x => new MobilePhoto() { Data = x.EditedImageBytes }).ToList();
            var assetAction = new AssetAction(Asset);
            // Queues the action in the outbox and calls Fire(false) on it before notifying the
            // view.
            Outbox<AssetAction>.Instance.AddAction(assetAction);
            Outbox<AssetAction>.Instance.Fire(false);
            SendHandler?.Invoke(this, EventArgs.Empty);
        }

        private bool ValidateForm(bool dispatchEvent = true)
        {
            var missingFieldNames = new List<string>();

            // Collects the translated names of every missing required field, starting with the
            // classification.
            if (ClassificationMasterID <= 0)
                missingFieldNames.Add(Language.Translate("Classification"));


            // Only obligatory fields count, and photo-type fields are skipped. A field is missing
            // when the asset has no layer data for its MasterID, or that entry's TextValue is null
            // or empty.
            if (LayerFields != null)
                foreach (var lf in LayerFields)
                {
                    var md = Asset.LayerData?.FirstOrDefault(x => x.LayerFieldMasterID == lf.MasterID);
                    var isMissing = md == null || string.IsNullOrEmpty(md.TextValue);

                    if (lf != null && lf.IsObligatory && isMissing && lf.LayerFieldType != LayerFieldTypeEnum.Photo)
                        missingFieldNames.Add(lf.Name);
                }

            // Meter classifications also need a meter number, a defined unit and a positive
            // overflow value, all read from Asset.Meter.
            if (Classification != null && Classification.IsMeter)
            {
                if (string.IsNullOrEmpty(Asset.Meter.MeterNumber))
                    missingFieldNames.Add(L.T("Meter number"));

                if (Asset.Meter.Unit == EnergyMobileUnitEnum.Undefined)
                    missingFieldNames.Add(L.T("Unit"));

                if (Asset.Meter.OverflowValue <= 0)
                    missingFieldNames.Add(L.T("Overflow"));
            }



            // Returns true only when nothing is missing.
            if (missingFieldNames.Count > 0)
                MissingFieldsHandler?.Invoke(this, missingFieldNames);

            return missingFieldNames.Count == 0;
        }

        /// <summary>
        /// Marks the working copy for deletion and queues it like Send does, but without validation
        /// and without raising an event.
        /// </summary>
        public void Delete()
        {
            Asset.Action = AssetActionEnum.Delete;
            var assetAction = new AssetAction(Asset);
            Outbox<AssetAction>.Instance.AddAction(assetAction);
            Outbox<AssetAction>.Instance.Fire(false);
        }
    }
}
