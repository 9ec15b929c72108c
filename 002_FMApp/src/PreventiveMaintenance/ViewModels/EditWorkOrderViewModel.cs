/*
 * Backs a page for creating or editing one work order. It holds its own copy of the order in
 * WorkOrder and exposes the order's fields as bindable properties that write straight back into
 * that copy. Picker properties such as Section, ExternalExecutor, Building and Room keep a
 * resolved object for display but store only its MasterID in the order, and several setters
 * cascade into others: a building change clears room and asset, and a service agreement picks its
 * executor. The constructor copies the order, pre-places new orders from the saved config, and
 * then calls SetMissingData, which turns stored IDs back into objects from the caches, partly
 * asynchronously and through one-shot cache events. Send validates the form, works out the final
 * action from the status and any passed action, and then either opens a follow-up action page or
 * queues the order in the outbox and raises SendHandler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Common.Caching.Synchronization;
using Common.Models;
using Common.Utilities;
using Common.ViewModels;
using Calbedex.Shared.Geometry2D;
using FM.Common;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.PreventiveMaintenance.Utilities;
using FM.Rooms.Caching;
using FM.Service;
using FMApp.PreventiveMaintenance.Views;
using Newtonsoft.Json;
using EventHandler = System.EventHandler;

namespace FMApp.PreventiveMaintenance.ViewModels
{
        public class EditWorkOrderViewModel : ViewModelBase
    {
        /// <summary>
        /// The copy being edited. Every property setter below writes into it, and Send hands this
        /// same instance to the outbox or to the action page. Most getters dereference it without a
        /// null check, so it must be set before any binding reads the view model.
        /// </summary>
        public WorkOrderMobile WorkOrder;  
        /// <summary>
        /// Stays false while the constructor and SetMissingData fill in values. The EndDate and
        /// Duration checks against today's date therefore apply only to changes made after the view
        /// sets this flag.
        /// </summary>
        public bool HasViewInitialized = false;

        /// <summary>
        /// Holds the nullable cost shown in the form, while WorkOrder.ExpectedCost stores 0 for an
        /// empty entry. Writing this field directly, as the constructor does, skips the change
        /// notifications of the required-field flags.
        /// </summary>
        public double? _ExpectedCost;


        #region Events
        /// <summary>
        /// An order not yet saved carries a MasterID of zero or less, so it gets the new-order
        /// title.
        /// </summary>
        public override string PageTitle => WorkOrder.MasterID <= 0 ? L.T("New work order") : L.T("Edit work order");

        /// <summary>
        /// Raised only by Send, after the order has been queued in the outbox and the last building
        /// has been saved.
        /// </summary>
        public event EventHandler SendHandler;
        /// <summary>
        /// Raised by Send in place of sending when a newly chosen external executor with access
        /// should be asked about ordering now. Send stops at that point.
        /// </summary>
        public event EventHandler ShowOrderNowPopup;
        /// <summary>
        /// Carries the localized labels of every field ValidateForm found missing, all in one call.
        /// </summary>
        public event EventHandler<List<string>> MissingFieldsHandler;
        /// <summary>
        /// Carries two strings, a title and a message, for the date warnings raised by EndDate and
        /// Duration.
        /// </summary>
        public event EventHandler<List<string>> DisplayErrorHandler;
        #endregion

        #region Fields



        private ObservableCollection<PhotoFile> _Photos = new ObservableCollection<PhotoFile>();
        /// <summary>
        /// Send turns each entry into a MobilePhoto holding its EditedImageBytes, keeping the
        /// collection order.
        /// </summary>
        public ObservableCollection<PhotoFile> Photos
        {
            get { return _Photos; }
            set
            {
                if (Equals(_Photos, value)) return;
                _Photos = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Reads and writes WorkOrder.Name directly with no local copy. The ordinal comparison
        /// means a change of letter case alone still counts as a change.
        /// </summary>
        public string Name
        {
            get { return WorkOrder.Name; }
            set
            {
                if (string.Equals(Name, value, StringComparison.Ordinal)) return;
                WorkOrder.Name = value;
                OnPropertyChanged();
            }
        }
        public string Description
        {
            get { return WorkOrder.Description; }
            set
            {
                if (string.Equals(Description, value, StringComparison.Ordinal)) return;
                WorkOrder.Description = value;
                OnPropertyChanged();
            }
        }

        public string StatusName
        {
            get
            {
                return WorkOrderUtilities.StatusToString(WorkOrder.Status);
            }
        }

        /// <summary>
        /// Besides its own notification, the setter raises the two derived status texts so labels
        /// bound to them refresh. StatusName is computed from the stored status on every read.
        /// </summary>
        public WorkOrderStatusEnum Status
        {
            get { return WorkOrder.Status; }
            set
            {
                if (Status == value) return;
                WorkOrder.Status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusName));
                OnPropertyChanged(nameof(StatusText));

            }
        }

        public DateTime EndDate
        {
            // A zero tick count marks an unset deadline, which displays as the current moment
            // until one is chosen. ValidateForm still reports the stored value as missing.
            get { return WorkOrder.EndDate.Ticks == 0 ? DateTime.Now : WorkOrder.EndDate; }
            set
            {
                if (EqualityComparer<DateTime>.Default.Equals(EndDate,value)) return;
                // Before the view is ready, any deadline is accepted. Afterwards, a deadline whose
                // derived start date lies before now is refused: the error event fires and the
                // order keeps its old value.
                if (HasViewInitialized)
                {
                    if (DateTime.Compare(DateTime.Now, GetStartDate(value, Duration.HasValue ? Duration.Value - 1 : 0))>0)
                    {
                        DisplayErrorHandler?.Invoke(this, new List<string>
                        {
                            L.T("Invalid start date"),
                            L.T("The combination of deadline and duration will result in an exceeded start date.")
                        });
                        return;
                    }
                }

                // Only the calendar day is stored; the time of day is dropped.
                value = value.Date;
                WorkOrder.EndDate = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Moves the end date back by duration minus one days and keeps the time of day. For
        /// example, an end date on the 10th with a duration of 3 gives a start on the 8th, and a
        /// duration of 1 gives the same day.
        /// </summary>
        DateTime GetStartDate(DateTime endDate, int duration)
        {
            return DateTools.AddDaysKeepTimeOfDay(endDate, -(duration - 1));
        }

        public int? Duration
        {
            get
            {
                // An empty duration is stored as -1 and exposed as null, so the field binds as
                // blank. ValidateForm treats any stored value of zero or less, including -1, as
                // missing.
                if(WorkOrder.Duration == -1)
                    return null; 
                else 
                    return WorkOrder.Duration; 
            }

            set
            {
                if (Equals(Duration, value)) return;

                if (WorkOrder != null)
                {
                    // Unlike EndDate, this check only warns. The error event fires only when no
                    // preventive plan is attached, and the new duration is stored below either
                    // way.
                    if (HasViewInitialized)
                    {
                        if (DateTime.Compare(DateTime.Now, GetStartDate(EndDate, value.HasValue ? value.Value - 1 : 0)) >
                            0 && WorkOrder.PreventivePlanMobile == null)
                            DisplayErrorHandler?.Invoke(this, new List<string>
                            {
                                L.T("Invalid start date"),
                                L.T("The start date, defined from deadline and duration, is in the past")
                            });

                    }

                    // null maps back to the -1 sentinel.
                    if (value.HasValue)
                        WorkOrder.Duration = value.Value;
                    else
                        WorkOrder.Duration = -1;
                }

                OnPropertyChanged();
            }
        }

        public int Priority
        {
            get
            {
                // Reading the priority has a side effect: an order with no priority is switched to
                // Normal inside WorkOrder, so once the form has read it, Send carries a priority.
                if (WorkOrder.Priority == WorkOrderPriorityEnum.None)
                    WorkOrder.Priority = WorkOrderPriorityEnum.Normal;

                return (int) WorkOrder.Priority;
            }

            set
            {
                // Values are the integer codes of WorkOrderPriorityEnum, and the setter casts
                // whatever integer arrives.
                if (Priority == value) return;

                WorkOrder.Priority = (WorkOrderPriorityEnum) value;
                OnPropertyChanged();
            }
        }

        public int WorkOrderType
        {
            get
            {
                // Same defaulting pattern as Priority: an unset type becomes correction-based the
                // first time it is read.
                if (WorkOrder.Type == WorkOrderTypeEnum.None)
                    WorkOrder.Type = WorkOrderTypeEnum.WorkOrderCorrectionBased;

                return (int) WorkOrder.Type;
            }

            set
            {
                if (WorkOrderType == value) return;

                WorkOrder.Type = (WorkOrderTypeEnum) value;
                OnPropertyChanged();
            }
        }

        public bool IsWarrantyBased
        {
            get { return WorkOrder.IsWarrantyBased; } 
            set
            {
                if (IsWarrantyBased == value) return;
                WorkOrder.IsWarrantyBased = value;
                OnPropertyChanged();
            }
        }

        public bool IsRegulatory
        {
            get { return WorkOrder.IsRegulatory; }
            set
            {
                if (IsRegulatory == value) return;
                WorkOrder.IsRegulatory = value;
                OnPropertyChanged();
            }
        }

        public double? ExpectedCost
        {
            get { return _ExpectedCost; }
            set
            {
                // Uses nullable equality, where null equals null but differs from 0. Clearing a
                // field that held 0 therefore still runs the setter.
                if(_ExpectedCost == value) return;
                _ExpectedCost = value;
                // The order cannot hold an empty cost, so null is stored there as 0 while the
                // local field keeps null.
                WorkOrder.ExpectedCost = value ?? 0;
                OnPropertyChanged();
                // The four required-flag properties depend on the cost, so they are refreshed with
                // it.
                OnPropertyChanged(nameof(IsAccountRequired));
                OnPropertyChanged(nameof(IsProjectRequired));
                OnPropertyChanged(nameof(IsNotAccountRequired));
                OnPropertyChanged(nameof(IsNotProjectRequired));
            }
        }

        /// <summary>
        /// Starts as the localized word for never; only the setter changes it afterwards.
        /// </summary>
        string repetition = L.T("Never");
        public string Repetition
        {
            get
            {
                return this.repetition;
            }
            set
            {
                if (string.Equals(this.repetition, value, StringComparison.Ordinal)) return;
                this.repetition = value;
                OnPropertyChanged();
            }
        }

        Section _Section;
        public Section Section
        {
            get { return _Section; }
            set
            {
                if (Equals(_Section, value)) return;
                _Section = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SectionName));
                // Only a real change of section clears the responsible user. Re-applying the
                // section already on the order, as SetMissingData does, keeps the stored user.
                if (WorkOrder.AssignedSectionMasterID != value?.MasterID)
                {
                    WorkOrder.AssignedSectionMasterID = value?.MasterID ?? 0;
                    SectionUser = null;
                }
                // After any change, a section with exactly one user gets that user picked
                // automatically, replacing the current choice. With zero or several users the
                // choice is left as it is.
                var sectionUsers = UserCache.Instance.OrganisationCache.SectionUsers
                    .Where(u => u.SectionID == value?.MasterID).ToList();
                if (sectionUsers.Count == 1)
                    SectionUser = sectionUsers.First();
            }
        }

        public string SectionName
        {
            // Returns empty text instead of null when no section is chosen, as the other name
            // properties here do.
            get { return Section?.Name ?? ""; }
        }

        SectionUser _SectionUser;
        public SectionUser SectionUser
        {
            get { return _SectionUser; }
            set
            {
                if (Equals(_SectionUser, value)) return;
                _SectionUser = value;
                OnPropertyChanged(nameof(SectionUserName));
                // A cleared user is stored as 0, the value ValidateForm reports as a missing
                // responsible person.
                WorkOrder.AssignedUserMasterID = value?.MasterID ?? 0;
                OnPropertyChanged();
            }
        }
        public string SectionUserName
        {
            get { return SectionUser?.Name ?? ""; }
        }

        /// <summary>
        /// Becomes true only when the setter writes a different company ID into the order.
        /// Assignments that match the stored ID, such as those from SetMissingData, leave it false.
        /// Send reads it to decide whether to show the order-now popup.
        /// </summary>
        bool _ExternalExecutorChanged;
        RPC_Company _ExternalExecutor;
        public RPC_Company ExternalExecutor
        {
            get { return _ExternalExecutor; }
            set
            {
                if (Equals(_ExternalExecutor, value)) return;
                _ExternalExecutor = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ExternalExecutorName));
                if (WorkOrder.AssignedCompanyMasterID != value?.MasterID)
                {
                    WorkOrder.AssignedCompanyMasterID = value?.MasterID ?? 0;
                    _ExternalExecutorChanged = true;
                    // A service agreement belonging to a different company is dropped when another
                    // executor is chosen. A null executor leaves the agreement in place.
                    if(ExternalExecutor != null && ServiceAgreement != null && ServiceAgreement.CompanyMasterID != ExternalExecutor.MasterID)
                        ServiceAgreement = null;
                }
            }
        }

        public string ExternalExecutorName
        {
            get { return ExternalExecutor?.Name ?? ""; }
        }

        MobileContactPerson _Contact;
        public MobileContactPerson Contact
        {
            get { return _Contact; }
            set
            {
                if (Equals(_Contact, value)) return;
                _Contact = value;
                OnPropertyChanged();
                // The contact object itself is stored on the order, not an ID.
                WorkOrder.MobileContactPerson = value;
                OnPropertyChanged(nameof(ContactName));
            }
        }

        public string ContactName
        {
            get { return Contact?.Name ?? ""; }
        }

        RPC_ServiceAgreement _ServiceAgreement;
        public RPC_ServiceAgreement ServiceAgreement
        {
            get { return _ServiceAgreement; }
            set
            {
                if (Equals(_ServiceAgreement, value)) return;
                _ServiceAgreement = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ServiceAgreementName));

                // Choosing an agreement also picks the executor that owns it from the organisation
                // cache. If that changes the company, the nested ExternalExecutor setter marks the
                // executor as changed, finds the agreement matching, and keeps it.
                if (WorkOrder.AssignedServiceAgreementMasterID != value?.MasterID && ServiceAgreement != null)
                {
                    WorkOrder.AssignedServiceAgreementMasterID = value?.MasterID ?? 0;

                    // set executor based on service agreement
                    ExternalExecutor =
                        UserCache.Instance.OrganisationCache.ExternalExecutors.SingleOrDefault(x =>
                            x.MasterID == ServiceAgreement.CompanyMasterID);
                }
                else if (value == null)
                {
                    // Clearing the agreement only zeroes its ID; the executor it set stays
                    // assigned.
                    WorkOrder.AssignedServiceAgreementMasterID = 0;
                }
            }
        }

        public string ServiceAgreementName
        {
            get { return ServiceAgreement?.Name ?? ""; }
        }

        RPC_Account _Account;
        public RPC_Account Account
        {
            get { return _Account; }
            set
            {
                if (Equals(_Account, value)) return;
                _Account = value;
                OnPropertyChanged();
                // A cleared account is stored as 0, which ValidateForm can report as missing when
                // a cost is entered.
                WorkOrder.AssignedAccountMasterID = value?.MasterID ?? 0;
                OnPropertyChanged(nameof(AccountName));
            }
        }

        public string AccountName
        {
            get
            {
                if (Account == null)
                    return "";
                // The display joins the account name and account number directly.
                return Account.Name + Account.AccountNumber;
            }
        }

        public bool IsAccountRequired
        {
            get {
                // This is a lifted comparison, where a null cost compares as false, so an empty
                // cost field does not require an account.
                if (ExpectedCost > 0.0)
                    return true;
                return false;
            }
        }

        public bool IsNotAccountRequired
        {
            get
            {
                // True for an empty or zero cost, the cases where the account field is optional.
                if (ExpectedCost == 0 || ExpectedCost == null)
                    return true;
                return false;
            }
        }

        public bool IsProjectRequired
        {
            get
            {
                // A project is required only when projects are shown for this order, the cost is
                // positive, and the organisation setting asks for a project on every work order.
                // ValidateForm applies the same rule.
                if(ShowProject)
                if(ExpectedCost > 0.0)
                    return UserCache.Instance.Settings.UseProjectForAllWorkorders;
                return false;
            }
        }

        public bool IsNotProjectRequired
        {
            get
            {
                // When projects are hidden, both this and IsProjectRequired are false. When they
                // are shown, a zero or empty cost makes the project optional, and a positive cost
                // defers to the organisation setting.
                if (ShowProject)
                    if (ExpectedCost == 0 || ExpectedCost == null)
                        return true;
                    else return !UserCache.Instance.Settings.UseProjectForAllWorkorders;
                return false;
            }
        }
        

        RPC_Project _Project;
        public RPC_Project Project
        {
            get { return _Project; }
            set
            {
                if (Equals(_Project, value)) return;
                _Project = value;
                OnPropertyChanged();
                // A cleared project is stored as 0.
                WorkOrder.AssignedProjectMasterID = value?.MasterID ?? 0;
                OnPropertyChanged(nameof(ProjectName));
            }
        }

        public bool ShowProject
        {
            get
            {
                // Projects appear only when the organisation uses them for budget and invoicing,
                // at least one project is cached, and the order is tied to a building. A null
                // project list or a null WorkOrder counts as hidden.
                if (UserCache.Instance.Settings.UseProjectForBudgetAndInvoice &&
                    UserCache.Instance.OrganisationCache.Projects?.Count>0)
                    return WorkOrder?.RelatedBuildingMasterID > 0;

                return false;
            }
        }

        public string ProjectName
        {
            get { return Project?.Name ?? ""; }
        }

        string preventivePlanText = L.T("Never");
        public string PreventivePlanText
        {
            get
            {
                return this.preventivePlanText;
            }
            set
            {
                if (string.Equals(this.preventivePlanText, value, StringComparison.Ordinal)) return;
                this.preventivePlanText = value;
                OnPropertyChanged();
            }
        }

        public PreventivePlanMobile PreventivePlanMobile
        {
            // Attaching a plan makes Send ask for confirmation first, and it silences the
            // past-start-date warning in Duration.
            get { return WorkOrder.PreventivePlanMobile; } 
            set
            {
                if (Equals(PreventivePlanMobile, value)) return;
                WorkOrder.PreventivePlanMobile = value;
                PreventivePlanText = "Aldrig";
                OnPropertyChanged();
                OnPropertyChanged(PreventivePlanText);
            }
        }

        public Double2? DrawingPosition
        {
            get { return _DrawingPosition; }
            set
            {
                // Stores the floor-plan point and copies its X and Y into MapX and MapY. A null
                // point clears only the local value and leaves MapX and MapY unchanged.
                if (EqualityComparer<Double2?>.Default.Equals(_DrawingPosition, value)) return;

                // Without an order, the new value is discarded and no notification is raised.
                if (WorkOrder == null)
                    return;

                _DrawingPosition = value;
                OnPropertyChanged();
                if (value != null)
                {
                    WorkOrder.PlacementChanged = WorkOrder.MapX != value.Value.X && WorkOrder.MapY != value.Value.Y ||
                                                 WorkOrder.PlacementChanged;
                    WorkOrder.MapX = value.Value.X;
                    WorkOrder.MapY = value.Value.Y;
                }

                // RoomName falls back to a floor-plan text when a point exists without a room, so
                // it is refreshed here.
                OnPropertyChanged(nameof(RoomName));
            }
        }

        public int DrawingMasterID
        {
            get
            { return _DrawingMasterID; }
            set
            {
                if (_DrawingMasterID == value) return;
                
                if (WorkOrder == null)
                    return;
                _DrawingMasterID = value; 
                OnPropertyChanged();
                // Any change of drawing marks the placement as changed, whatever the old value
                // was.
                WorkOrder.DrawingMasterID = _DrawingMasterID;
                WorkOrder.PlacementChanged = true;
            }
        }

        public int FloorMasterID
        {
            get
            { return _FloorMasterID; }
            set
            {
                if (_FloorMasterID == value) return;
           
                if (WorkOrder == null)
                    return;
                _FloorMasterID = value;
                OnPropertyChanged();
                // Same as DrawingMasterID: any real change of floor marks the placement as
                // changed.
                WorkOrder.FloorMasterID = _FloorMasterID;
                WorkOrder.PlacementChanged = true;
            }
        }

        public bool PlaceOnMap
        {
            get { return _PlaceOnMap; }
            set
            {
                // Only a local flag; the setter writes nothing into the order.
                if (_PlaceOnMap == value) return;
                _PlaceOnMap = value;
                OnPropertyChanged();
            }
        }

        public Double2? MapPosition
        {
            get { return _MapPosition; }
            set
            {
                if (EqualityComparer<Double2?>.Default.Equals(_MapPosition, value)) return;
                
                if (WorkOrder == null)
                    return;

                _MapPosition = value;
                OnPropertyChanged();
                if (value != null)
                {
                    // A chosen map point is saved to the user config as the last work-order
                    // position. The constructor uses that position to pre-place the next new
                    // order.
                    UserCache.Instance.Config.LastWorkOrderPlacedOnPosition = true;
                    UserCache.Instance.Config.LastWorkOrderPosition = value.Value;
                    UserCache.Instance.Config.Save();

                    WorkOrder.PlacementChanged = WorkOrder.Latitude != value.Value.X && WorkOrder.Latitude != value.Value.Y ||
                                                 WorkOrder.PlacementChanged;
                    WorkOrder.Latitude = value.Value.X;
                    WorkOrder.Longitude = value.Value.Y;
                }
                else
                {
                    // Clearing the point resets the saved position to the origin, which the
                    // constructor's non-zero check treats as no saved position.
                    UserCache.Instance.Config.LastWorkOrderPlacedOnPosition = false;
                    UserCache.Instance.Config.LastWorkOrderPosition = new Double2(0, 0);
                    UserCache.Instance.Config.Save();

                    WorkOrder.PlacementChanged = WorkOrder.Latitude != 0 && WorkOrder.Latitude != 0 ||
                                                 WorkOrder.PlacementChanged;
                    WorkOrder.Latitude = 0;
                    WorkOrder.Longitude = 0;
                }

               
                // LotName includes the coordinates, so it is refreshed with them.
                OnPropertyChanged(nameof(LotName));
            }
        }

        Lot _Lot;
        public Lot Lot
        {
            get { return _Lot; }
            set
            {
                if (Equals(_Lot, value))
                    return;

                if (value != null)
                {

                    // Picking a lot while a map point is set saves that point again as the last
                    // position. A lot picked without a point leaves the config alone.
                    if (MapPosition!=null)
                    {
                        UserCache.Instance.Config.LastWorkOrderPlacedOnPosition = true;
                        UserCache.Instance.Config.LastWorkOrderPosition = MapPosition.Value;
                        UserCache.Instance.Config.Save();
                    }
                }

                _Lot = value;
                OnPropertyChanged(nameof(LotName));
                OnPropertyChanged();
                // A cleared lot is stored as 0, and the placement is flagged as changed whenever
                // the lot actually changes.
                WorkOrder.RelatedLotMasterID = value?.MasterID ?? 0;
                WorkOrder.PlacementChanged = true;

                OnPropertyChanged(nameof(LotName));
            }
        }

        public string LotName
        {
            get
            {
                // There are four display cases. A point without a lot gives the placed-on-map text
                // plus the point. Neither gives empty text. A lot without a point gives the lot
                // name with the estate in brackets. Both give the point text followed by the lot
                // and estate.
                if ((WorkOrder.RelatedLotMasterID <= 0 || Lot == null) && MapPosition!=null)
                    return $"{L.T("Placed on map")}: {FMUtilities.GetPositionString(MapPosition)}";

                if (WorkOrder.RelatedLotMasterID <= 0 || Lot == null)
                    if (MapPosition == null)
                        return "";

                if (WorkOrder.RelatedLotMasterID > 0)
                    if (MapPosition == null)
                        return $"{Lot.Name} ({Lot.EstateName})";

                return $"{FMUtilities.GetPositionString(MapPosition)} {Lot.Name} ({Lot.EstateName})";
            }
            // The setter stores nothing. Assigning a different text only raises a notification, so
            // the view reads the computed value again.
            set
            {
                if (string.Equals(LotName,value,StringComparison.Ordinal))
                    return;
                OnPropertyChanged();
            }
        }

        BuildingInfo _Building;
        public BuildingInfo Building
        {
            get
            {
                return _Building;
            }
            set
            {
                if (Equals(_Building, value))
                    return;

                // Choosing a building switches the placement mode in the config object away from
                // map position. Save is not called here, so the change persists only when a later
                // Save runs.
                if(value!=null)
                    UserCache.Instance.Config.LastWorkOrderPlacedOnPosition = false;

                _Building = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(BuildingName));
                // Only a real change of building ID resets the room and asset of the old building
                // and refreshes the flags that depend on the building.
                if (WorkOrder.RelatedBuildingMasterID != value?.MasterID)
                {
                    // The ID is written before Room and Asset are cleared, so ShowRoom and
                    // ShowAsset report the new building when they are raised.
                    WorkOrder.RelatedBuildingMasterID = Building?.MasterID ?? 0;
                    Room = null;
                    Asset = null;
                    WorkOrder.PlacementChanged = true;
                    OnPropertyChanged(nameof(ShowRoom));
                    OnPropertyChanged(nameof(ShowAsset));
                    OnPropertyChanged(nameof(ShowProject));
                }
            }
        }

        public string BuildingName
        {
            get
            {
                // An order that names a building whose object is still being fetched by
                // SetMissingData shows a downloading text instead of blank.
                if (WorkOrder?.RelatedBuildingMasterID > 0 && Building == null)
                    return $"{L.T("Downloading")}...";
                return Building?.Name ?? "";
            }
        }

        public bool ShowRoom
        {
            // The room picker needs a building. The asset picker also opens for an order that
            // already has an asset but no building.
            get { return WorkOrder?.RelatedBuildingMasterID > 0; }
        }

        public bool ShowAsset
        {
            get { return WorkOrder?.RelatedBuildingMasterID > 0 || WorkOrder?.RelatedBuildingPartMasterID > 0; }
        }

        /// <summary>
        /// Starts true. SetMissingData or RoomCacheUpdated switches it to false when the building
        /// or room is missing from the local cache and has to be fetched by ID.
        /// </summary>
        bool _HasPlacementAccess = true;
        bool _PlaceOnMap;
        Double2? _DrawingPosition;
        int _DrawingMasterID;
        int _FloorMasterID;
        private Double2? _MapPosition;

        public bool HasPlacementAccess
        {
            get
            {
                return _HasPlacementAccess;
            }
            set
            {
                if (_HasPlacementAccess == value) return;
                _HasPlacementAccess = value;
                OnPropertyChanged();
            }
        }

        RoomMobile _Room;
        public RoomMobile Room
        {
            get { return _Room; }
            set
            {
                if (Equals(_Room, value)) return;
                // The placement counts as changed only if the room ID actually differs; once
                // flagged, it stays flagged.
                WorkOrder.PlacementChanged = WorkOrder.RelatedRoomMasterID != value?.MasterID || WorkOrder.PlacementChanged;
                WorkOrder.RelatedRoomMasterID = value?.MasterID ?? 0;
                _Room = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RoomName));
                OnPropertyChanged(nameof(ShowRoom));
            }
        }

       

        public string RoomName
        {
            get
            {
                // The checks run in order. A room ID whose object has not arrived yet shows a
                // downloading text. No room but a floor-plan point shows the placed-on-plan text.
                // Otherwise the text is the room name with its area and floor.
                if (WorkOrder.RelatedRoomMasterID > 0 && Room == null)
                    return L.T("Downloading") + "...";
                if ((WorkOrder.RelatedRoomMasterID <= 0 || Room == null) && DrawingPosition != null)
                    return L.T("Placed on floor plan.");
                if (WorkOrder.RelatedRoomMasterID <= 0 || Room == null && DrawingPosition == null)
                    return "";
                return $"{Room.Name} ({Room.AreaText}) - {Room.FloorText}";
            }
        }

        AssetItem _Asset;
        public AssetItem Asset
        {
            get { return _Asset; }
            set
            {
                if (Equals(_Asset, value)) return;
                _Asset = value;
                OnPropertyChanged();
                // AssetName mirrors the asset's name, or becomes empty when the asset is cleared.
                // SetPlacement writes AssetName directly when only a name is known.
                AssetName = Asset?.Name ?? "";
                WorkOrder.PlacementChanged = WorkOrder.RelatedBuildingPartMasterID != value?.MasterID ||
                                             WorkOrder.PlacementChanged;
                WorkOrder.RelatedBuildingPartMasterID = value?.MasterID ?? 0;
                OnPropertyChanged(AssetName);
            }
        }

        string _AssetName;
        public string AssetName
        {
            get
            {
                return _AssetName;
            }
            set
            {
                if (string.Equals(_AssetName, value, StringComparison.Ordinal)) return;
                _AssetName = value;
                OnPropertyChanged();
            }
        }

        string _BIMElementName;
        public string BIMElementName
        {
            get { return _BIMElementName; }
            set
            {
                if (string.Equals(_BIMElementName, value, StringComparison.Ordinal)) return;
                _BIMElementName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Fetched from LayerFieldCache on every read, not stored, so ValidateForm queries the
        /// cache twice.
        /// </summary>
        public List<LayerFieldMobile> LayerFields => LayerFieldCache.Instance.GetLayerFields(CalbedexFmObjectTypeEnum.WorkOrder);


        // ### ### ### ### Additional params ### ### ### ###
        public WorkOrderMobileAction Action = WorkOrderMobileAction.None;

        /// <summary>
        /// Built in the constructor to call Send with no action, the only path on which Send may
        /// show the order-now popup.
        /// </summary>
        public ICommand SendCommand { get; }
        #endregion

        #region ctor
        public EditWorkOrderViewModel(WorkOrderMobile workOrder, WorkOrderMobileAction action = WorkOrderMobileAction.None)
        {
            Action = action;

            SendCommand = new ClickCommand(() => Send());

            // deep copy
            var serializer = new Serializer();
            // WorkOrder is a separate instance produced by a serialize-and-deserialize round trip,
            // so the view model's edits land on it. The checks below still read the original
            // argument for MasterID, building and room.
            WorkOrder =
                serializer.Deserialize<WorkOrderMobile>(serializer.Serialize(workOrder));

            WorkOrder.MinutesRegistered = -1;

            // Pre-placement applies only to a new order that is not a help-desk contact order and
            // has neither coordinates nor a building. Every other order copies its stored cost
            // into _ExpectedCost instead, so new orders taking this branch start with an empty
            // cost.
            if (workOrder.MasterID <= 0 && action != WorkOrderMobileAction.CreateHelpDeskContactWorkOrder && HasNoPlacement())
            {
                // The saved map position is reused only when placement by position was last used
                // and both coordinates are non-zero. The lot is looked up from that point before
                // MapPosition is set, and setting MapPosition saves the config again.
                if (UserCache.Instance.Config.LastWorkOrderPlacedOnPosition 
                    && UserCache.Instance.Config.LastWorkOrderPosition.X != 0 
                    && UserCache.Instance.Config.LastWorkOrderPosition.Y != 0)
                {
                    var pos = new Double2(UserCache.Instance.Config.LastWorkOrderPosition.X, UserCache.Instance.Config.LastWorkOrderPosition.Y);
                    Lot = LotCache.Instance.GetLotFromPoint(pos);
                    MapPosition = pos;
                }
                else
                {
                    // Otherwise the building from the passed order comes first, then the last
                    // building saved by Send, and otherwise none.
                    Building = workOrder.RelatedBuildingMasterID > 0 
                        ? BuildingCache.Instance.GetBuilding(workOrder.RelatedBuildingMasterID)
                        : UserCache.Instance.Config.LastUsedBuildingMasterID > 0 
                            ? BuildingCache.Instance.GetBuilding(UserCache.Instance.Config.LastUsedBuildingMasterID) 
                            : null;
                    
                    // if work order is opened from room report
                    if(workOrder.RelatedRoomMasterID>0)
                        WorkOrder.RelatedRoomMasterID = workOrder.RelatedRoomMasterID;
                }
            } else
                this._ExpectedCost = WorkOrder?.ExpectedCost;

            // Runs last, so it sees any building, lot or position chosen above. Because it is
            // async void, the constructor returns before an awaited building fetch finishes.
            SetMissingData();
        }

        /// <summary>
        /// An order counts as placed once it has a non-zero latitude or longitude, or a building ID
        /// above zero. A room, lot or asset ID alone does not count.
        /// </summary>
        bool HasNoPlacement()
        {
            if (WorkOrder.Latitude != 0 || WorkOrder.Longitude != 0)
                return false;
            if (WorkOrder.RelatedBuildingMasterID > 0)
                return false;
            return true;
        }

        /// <summary>
        /// Subscribed by SetMissingData when the room was not cached. It unsubscribes first, so
        /// each subscription handles one cache change.
        /// </summary>
        async void RoomCacheUpdated(object sender, EventArgs e)
        {
            RoomReportCache.Instance.CacheChanged -= RoomCacheUpdated;

            Room = RoomReportCache.Instance.GetRoom(WorkOrder.RelatedRoomMasterID);
            // If the refreshed cache still lacks the room, the room is fetched by ID and placement
            // editing is turned off. A failed fetch is swallowed and leaves Room null, so RoomName
            // keeps showing the downloading text.
            if (Room == null && WorkOrder.RelatedRoomMasterID > 0)
            {
                // fetch single room
                HasPlacementAccess = false;
                try
                {
                    Room = await RoomReportCache.Instance.GetRoomAsync(WorkOrder.RelatedRoomMasterID);
                }
                catch (Exception)
                {
                }
            }

            OnPropertyChanged(nameof(RoomName));
        }

        /// <summary>
        /// The organisation lookups run only when the order holds an ID above zero and the matching
        /// object is still unset. Calling this again from SetPlacement therefore fills gaps without
        /// replacing earlier choices.
        /// </summary>
        async void SetMissingData()
        {
            var organisationCache = UserCache.Instance.OrganisationCache;
            // Section is resolved before the user because the Section setter may auto-pick the
            // section's only user, and the user lookup below is then skipped.
            if (WorkOrder.AssignedSectionMasterID > 0 && _Section == null)
                Section = organisationCache.Sections.FirstOrDefault(x => x.MasterID == WorkOrder.AssignedSectionMasterID);
            if (WorkOrder.AssignedSectionMasterID > 0 && WorkOrder.AssignedUserMasterID > 0 && SectionUser == null)
                SectionUser = organisationCache.SectionUsers.FirstOrDefault(x =>
                    x.MasterID == WorkOrder.AssignedUserMasterID &&
                    x.SectionID == WorkOrder.AssignedSectionMasterID);
            // Resolved before the service agreement. The stored company ID already matches, so
            // _ExternalExecutorChanged stays false and Send shows no popup for an unchanged
            // executor.
            if (WorkOrder.AssignedCompanyMasterID > 0 && _ExternalExecutor == null)
                ExternalExecutor = organisationCache.ExternalExecutors.FirstOrDefault(x =>
                    x.MasterID == WorkOrder.AssignedCompanyMasterID);
            if (WorkOrder.MobileContactPerson != null)
            {
                Contact = WorkOrder.MobileContactPerson;
            }
            // The agreement's ID already matches the order, so its setter skips the executor
            // lookup.
            if (WorkOrder.AssignedServiceAgreementMasterID > 0 && _ServiceAgreement == null)
                ServiceAgreement = organisationCache.ServiceContracts.FirstOrDefault(x =>
                        x.MasterID == WorkOrder.AssignedServiceAgreementMasterID);
            if (WorkOrder.AssignedAccountMasterID > 0 && _Account == null)
                Account = organisationCache.Accounts.FirstOrDefault(x =>
                    x.MasterID == WorkOrder.AssignedAccountMasterID);
            if (WorkOrder.RelatedBuildingMasterID > 0)
            {
                // only build building if user has access
                var building = BuildingCache.Instance.GetBuilding(WorkOrder.RelatedBuildingMasterID);
                // A building missing from the local cache is fetched by ID and placement editing
                // is turned off. The rest of this method waits for that fetch, and a failure
                // leaves Building null, which skips the room step.
                if (building == null)
                {
                    HasPlacementAccess = false;
                    try
                    {
                        Building = await BuildingCache.Instance.GetBuildingAsync(WorkOrder.RelatedBuildingMasterID);
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    Building = building;
                }
            }
            // Rooms need the building. A cached room is used at once; otherwise RoomCacheUpdated
            // is subscribed, and the room cache is pointed at this building and refreshed.
            if (Building != null && WorkOrder.RelatedRoomMasterID > 0)
            {
                Room = RoomReportCache.Instance.GetRoom(WorkOrder.RelatedRoomMasterID);
                if (Room == null)
                {
                    RoomReportCache.Instance.CacheChanged += RoomCacheUpdated;
                    RoomReportCache.Instance.UpdatePlacement(Building.MasterID);
                    RoomReportCache.Instance.Update(true, true);
                }
            }
            // Only a real, non-zero floor-plan point is restored; NaN or zero coordinates leave
            // DrawingPosition null.
            if (!double.IsNaN(WorkOrder.MapX) && !double.IsNaN(WorkOrder.MapY) && WorkOrder.MapX != 0 &&
                WorkOrder.MapY != 0)
            {
                DrawingPosition = new Double2(WorkOrder.MapX, WorkOrder.MapY);
            }

            // The asset comes from the shared asset report cache: its MasterID is set,
            // AssetChanged is subscribed, and a refresh is started that raises CacheChanged later.
            if (WorkOrder.RelatedBuildingPartMasterID > 0)
            {
                UserCache.Instance.AssetReportCache.MasterID = WorkOrder.RelatedBuildingPartMasterID;
                UserCache.Instance.AssetReportCache.CacheChanged += AssetChanged;
                UserCache.Instance.AssetReportCache.Update(true, true);
            }
            // Map coordinates follow the same rule. Restoring them through the MapPosition setter
            // also saves them as the last position in the config.
            if (!double.IsNaN(WorkOrder.Latitude) && !double.IsNaN(WorkOrder.Longitude) && WorkOrder.Latitude != 0 &&
                WorkOrder.Longitude != 0)
            {
                MapPosition = new Double2(WorkOrder.Latitude, WorkOrder.Longitude);
            }
            if (WorkOrder.RelatedLotMasterID > 0)
            {
                Lot = LotCache.Instance.GetLot(WorkOrder.RelatedLotMasterID);
            }
        }

        /// <summary>
        /// One-shot handler: it removes itself, then builds the display item, adding the
        /// classification name in brackets when one is found, so an asset named Pump with
        /// classification Ventilation shows as "Pump (Ventilation)".
        /// </summary>
        private void AssetChanged(object sender, EventArgs e)
        {
            UserCache.Instance.AssetReportCache.CacheChanged -= AssetChanged;

            var assetMobile = UserCache.Instance.AssetReportCache.Asset;
            if (assetMobile != null)
            {
                var classification = UserCache.Instance.AssetHierarchyCache.GetClassification(assetMobile.ClassificationMasterID);
                Asset = new AssetItem
                {
                    MasterID = assetMobile.MasterID,
                    Name = assetMobile.Name + (classification != null ? $" ({classification.Name})" : "")
                };

            }
        }
        #endregion
        /// <summary>
        /// Runs as async void, so callers such as SendCommand do not wait for it. Every early
        /// return leaves the order unsent and raises no SendHandler.
        /// </summary>
        public async void Send(WorkOrderActionEnum? actionEnum = null)
        {
            // confirm with user if to create preventive plan will generate multiple work orders
            if (PreventivePlanMobile != null)
            {
                var answer = await Navigation.DisplayAlert(L.T("Creates a preventive plan"),
                    L.T("These settings will create a preventive plan and generate work orders for the following 30 days."), L.T("OK"), L.T("Cancel"));
                // Cancelling the plan confirmation stops before validation.
                if (answer == false)
                {
                    return;
                }
            }

            bool hasFormErrors = !ValidateForm();
            if (hasFormErrors)
                return;

            // The popup appears only for an executor with access that was chosen as a change, only
            // on a plain send with no action, and only for an order that is new or just
            // registered.
            var sendToSelectedExternalExecutor =
                ExternalExecutor != null && ExternalExecutor.HasAnyAccess && this._ExternalExecutorChanged;
            if (actionEnum == null && sendToSelectedExternalExecutor &&
                WorkOrder!=null)
                if (WorkOrder.Status == WorkOrderStatusEnum.None ||
                    WorkOrder.Status == WorkOrderStatusEnum.WorkNewRegistered)
                {
                    ShowOrderNowPopup?.Invoke(this, EventArgs.Empty);
                    return;
                }

            // The page's action is mapped first. A passed action then becomes the help-desk start
            // action or replaces the order action, depending on Action; for any other Action the
            // passed value is ignored.
            WorkOrder.Action = WorkOrderUtilities.MobileActionToAction(Action);
            if (actionEnum != null)
                switch (Action)
                {
                    case WorkOrderMobileAction.CreateHelpDeskContactWorkOrder:
                        WorkOrder.StartHelpDeskAction = actionEnum.Value;
                        break;
                    case WorkOrderMobileAction.None:
                    case WorkOrderMobileAction.SendWorkOrderToWarrantyOrInsuranceCompany:
                        WorkOrder.Action = actionEnum.Value;
                        break;
                }

            // Written straight to the order, bypassing the setters, so no notifications are
            // raised.
            WorkOrder.Name = Name?.Trim();
            WorkOrder.Description = Description?.Trim();
            // The order's photos are replaced by one MobilePhoto per entry in Photos.
            WorkOrder.Photos = Photos.Select(x => new MobilePhoto
            {
                Data = x.EditedImageBytes
            }).ToList();
           

            // A new order marked corrected, or any order marked not corrected, is not queued here.
            // It goes to the action page with the matching create-and-close action, and
            // SendHandler is not raised.
            if ((WorkOrder.MasterID == 0 && Status == WorkOrderStatusEnum.WorkMalfunctionCorrected) || Status ==
                WorkOrderStatusEnum
                    .WorkMalfunctionNotCorrected)
            {
                WorkOrderMobileAction mobileAction = WorkOrderMobileAction.None;

                if (Status == WorkOrderStatusEnum.WorkMalfunctionCorrected)
                {
                    mobileAction = WorkOrderMobileAction.CreateWorkOrderAndCloseAsPlaced;
                }
                else if (Status == WorkOrderStatusEnum.WorkMalfunctionNotCorrected)
                {
                    mobileAction = WorkOrderMobileAction.CreateWorkOrderAndCloseAsNotPlaced;
                }

                var editWorkOrderActionPage =
                    new EditWorkOrderActionPage(mobileAction, WorkOrder);
                await Navigation.PushAsync(editWorkOrderActionPage);
            }
            else
            {
                // The started and not-started statuses override both actions set above, including
                // any passed action.
                if (Status == WorkOrderStatusEnum.WorkStarted)
                {
                    WorkOrder.Action = WorkOrderActionEnum.StartWork;
                    Action = WorkOrderMobileAction.StartWorkOrder;
                }
                else if (Status == WorkOrderStatusEnum.WorkNotStarted)
                {
                    WorkOrder.Action = WorkOrderActionEnum.SendWorkOrderToWarrantyOrInsuranceCompany;
                    Action = WorkOrderMobileAction.SendWorkOrderToWarrantyOrInsuranceCompany;
                }

                WorkOrderAction outboxAction = new WorkOrderAction(WorkOrder, Action);

                // The action is queued and the outbox is fired right away; Send does not wait for
                // the result.
                Outbox<WorkOrderAction>.Instance.AddAction(outboxAction);
                Outbox<WorkOrderAction>.Instance.Fire(false);

                // remember building for next time creating a workorder
                if (WorkOrder.RelatedBuildingMasterID > 0)
                {
                    // Saved so that the constructor can preselect this building for the next new
                    // order.
                    UserCache.Instance.Config.LastUsedBuildingMasterID = WorkOrder.RelatedBuildingMasterID;
                    UserCache.Instance.Config.Save();
                }

                SendHandler?.Invoke(this, EventArgs.Empty);
            }
        }


        /// <summary>
        /// Checks every rule and collects all failures, raising MissingFieldsHandler once with the
        /// full list. Returns true only when the list is empty.
        /// </summary>
        bool ValidateForm()
        {
            var missingFields = new List<string>();

            if (string.IsNullOrWhiteSpace(WorkOrder.Name))
            {
                missingFields.Add(L.T("Work order title"));
            }

            // Covers both an empty duration, stored as -1, and zero.
            if (WorkOrder.Duration<=0)
            {
                missingFields.Add(L.T("Duration"));
            }

            if (WorkOrder.EndDate.Ticks == 0)
            {
                missingFields.Add(L.T("Deadline"));
            }

            // A section ID without a resolved Section object still counts as missing.
            if (WorkOrder.AssignedSectionMasterID <= 0 || Section == null)
            {
                missingFields.Add(L.T("Section"));
            }

            if (WorkOrder.AssignedUserMasterID <= 0)
            {
                missingFields.Add(L.T("Responsible"));
            }

            // The account is needed only when invoices are enabled, the organisation has accounts,
            // and the stored cost is positive.
            if (WorkOrder.AssignedAccountMasterID <= 0 &&
                UserCache.Instance.Settings.IncludeInvoices &&
                UserCache.Instance.OrganisationCache.Accounts.Count > 0 
                && WorkOrder.ExpectedCost > 0
                )
                missingFields.Add(L.T("Account"));

            // Same rule as IsProjectRequired, read from the stored cost, where an empty cost is 0.
            if (WorkOrder.AssignedProjectMasterID <= 0 &&
                WorkOrder.ExpectedCost > 0 &&
                ShowProject &&
                UserCache.Instance.Settings.UseProjectForAllWorkorders)
                missingFields.Add(L.T("Project"));

            // validate layer fields
            if (LayerFields != null)
                foreach (var lf in LayerFields)
                {
                    // A layer field with no entry in the order's layer data counts as empty, as
                    // does an entry with empty text.
                    var lfi = WorkOrder.WorkOrderLayerData?
                        .FirstOrDefault(x => x.LayerFieldMasterID == lf.MasterID);
                    var isNull = String.IsNullOrEmpty(lfi?.TextValue);

                    if (lf!=null && lf.IsObligatory && isNull)
                    {
                        missingFields.Add(lf.Name);
                    }
                }

            if (missingFields.Count > 0)
            {
                MissingFieldsHandler?.Invoke(this, missingFields);
            }

            return missingFields.Count == 0;
        }


        /// <summary>
        /// Applies a placement chosen in the picker. The asset ID is written before Building is set
        /// and the building ID after, so the Building setter clears the room but keeps the new asset ID.
        /// </summary>
        public void SetPlacement(PlacementResponse placement)
        {
            WorkOrder.RelatedBuildingPartMasterID = placement.BuildingPartMasterID;
            Building = BuildingCache.Instance.GetBuilding(placement.BuildingMasterID);
            // Writing the picked ID after the Building setter keeps it even when the cache returns
            // no building, so SetMissingData can fetch that building by ID.
            WorkOrder.RelatedBuildingMasterID = placement.BuildingMasterID;
            // No AssetItem exists yet for the picked part, so the name is set directly.
            // SetMissingData then resolves the asset through AssetReportCache.
            AssetName = placement.BuildingPartName;
            BIMElementName = placement.BIMElementName;
            WorkOrder.RelatedBIMElementID = placement.BIMElementID;
            if (placement.RoomMasterID > 0)
            {
                WorkOrder.RelatedRoomMasterID = placement.RoomMasterID;
                // The room may be absent from the cache. SetMissingData then requests it once the
                // building is known.
                Room = RoomReportCache.Instance.GetRoom(placement.RoomMasterID);
            }

            // Resolves the building, room and asset objects for the IDs written above.
            SetMissingData();
        }
    }
}
