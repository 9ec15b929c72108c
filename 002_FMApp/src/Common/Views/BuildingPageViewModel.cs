/*
 * Backs a building detail page with counts of assets, work orders, overdue work orders and
 * tickets, plus the building's contacts, suppliers, photo and floors. The constructor stores the
 * building and wires each tap command to raise a matching event for the page to handle. It then
 * fills the counts and the floor list. Counts come first from the local user cache. When the
 * device is online, they are replaced by figures from a web service call, which also supplies
 * contacts, suppliers and the photo URL. Property setters skip unchanged values and raise change
 * notifications, including for properties derived from others.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Common.DependencyServices;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;
using FMApp.Common.ViewModels;
using FM.Service;
using Xamarin.Forms;

namespace Common.Views
{
    #region ViewModel

    public class BuildingPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Counts are kept as display strings and start at "0", so the page shows zeros before any
        /// data has been loaded.
        /// </summary>
        private string amountOfWorkOrders = "0";
        private string amountOfTickets = "0";
        private string amountOfOverdue = "0";
        private string amountOfAssets = "0";
        private string photoUrl = "";
        /// <summary>
        /// Suppliers and contact persons stay null until the web service call succeeds, so they
        /// remain null when offline or when the call fails.
        /// </summary>
        private List<ExtendedMobileContactPerson> suppliers;
        private List<ExtendedMobileContactPerson> contactPersons;
        private bool containsDrawings = false;

        private List<DrawingInfo> drawingInfos = new List<DrawingInfo>();

        private ICommand contactClickedCommand;
        private ICommand onWorkOrderTeamInboxCommand;
        private ICommand onTicketTeamInboxCommand;
        private ICommand onOverdueCommand;
        private ICommand onAssetCommand;
        private ICommand onEditBuildingCommand;

        /// <summary>
        /// SelectedBuilding must be assigned first because SetAmounts, SetDrawings and the page
        /// title all read it. SetAmounts is async void and is not awaited. Its cache reads run
        /// here, synchronously, before the constructor continues, and the service results arrive
        /// later.
        /// </summary>
        public BuildingPageViewModel(Building building)
        {
            SelectedBuilding = building;

            // Each command only raises its event with null EventArgs, so the page subscribing to
            // the event decides what the tap does. With no subscriber, the tap does nothing.
            ContactClickedCommand = new ClickCommand(() => OnContactsClicked?.Invoke(this, null));
            OnEditBuildingCommand = new ClickCommand(() => OnEditBuildingClicked?.Invoke(this, null));
            OnWorkOrderTeamInboxCommand = new ClickCommand(() => OnWorkOrderTeamInboxClicked?.Invoke(this, null));
            OnTicketTeamInboxCommand = new ClickCommand(() => OnTicketTeamInboxClicked?.Invoke(this, null));
            OnOverdueCommand = new ClickCommand(() => OnOverdueClicked?.Invoke(this, null));
            OnAssetCommand = new ClickCommand(() => OnAssetClicked?.Invoke(this, null));
            RefreshCommand = new Command(() => Update());
            PullToRefreshCommand = new Command(PullToRefresh);
            SetAmounts();
            SetDrawings();
            PageTitle = SelectedBuilding.NameAndAlternativeName;
        }

        /// <summary>
        /// Builds the floor list from the cached floors of this building, highest floor number
        /// first, so floors 0, 1 and 2 appear as 2, 1, 0. Assigning DrawingItems also updates
        /// ContainsDrawings.
        /// </summary>
        private void SetDrawings()
        {
            List<FloorItem> floors = UserCache.Instance.FloorCache.GetFloorsForBuilding(SelectedBuilding.MasterID)
                                              .Select(x => FloorItem.From(x, false, false)).OrderByDescending(x => x.FloorNumber)
                                              .ToList();
            DrawingItems = new ObservableCollection<FloorItem>(floors);
        }

        /// <summary>
        /// Fills the four counts in two passes: first from cached lists so values show at once,
        /// then, if the device reports internet, from the service's page info, which overwrites
        /// them.
        /// </summary>
        private async void SetAmounts()
        {
            string assets = UserCache.Instance.AssetListCache.GetAmountOfEntriesForBuilding(SelectedBuilding.MasterID).ToString();

            // The first argument picks which cached folder is read and the object type filters its
            // entries; the building MasterID restricts the result to this building.
            List<WorkOrderCompactItem> workOrders = UserCache.Instance.WorkOrderListCache.GetEntriesForFolder(538, CalbedexFmObjectTypeEnum.WorkOrder, selectedBuilding.MasterID);
            // An empty list gives "0" here, the same text Count.ToString() would give.
            string workOrderCount = workOrders.Any() ? workOrders.Count.ToString() : "0";

            List<WorkOrderCompactItem> overdue = UserCache.Instance.WorkOrderListCache.GetEntriesForFolder(536, CalbedexFmObjectTypeEnum.WorkOrder, selectedBuilding.MasterID);
            string overdueCount = overdue.Any() ? overdue.Count.ToString() : "0";

            List<WorkOrderCompactItem> tickets = UserCache.Instance.WorkOrderListCache.GetEntriesForFolder(519, CalbedexFmObjectTypeEnum.Ticket, selectedBuilding.MasterID);
            string ticketCount = tickets.Any() ? tickets.Count.ToString() : "0";

            // The strings are computed before posting, so only the property assignments run on the
            // main thread, where bound properties are expected to change.
            Device.BeginInvokeOnMainThread(() =>
            {
                AmountOfAssets = assets;
                AmountOfWorkOrders = workOrderCount;
                AmountOfOverdue = overdueCount;
                AmountOfTickets = ticketCount;
            });

            if (DependencyService.Get<IAppUtils>().IsInternetAvailable())
            {
                // An exception from the service call leaves the cache-based counts on screen.
                // Exceptions thrown later inside the posted lambda run outside this try block and
                // are not caught here.
                try
                {
                    // At this await, control returns to the constructor's caller, and the
                    // remaining steps run when the call completes.
                    BuildingPageInfo buildingInfo = await WS.S.GetBuildingPageInfoAsync(SelectedBuilding.MasterID);
                    // Contacts and suppliers are resolved from the local contact cache using the
                    // MasterIDs returned by the service, not fetched directly.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ContactPersons = UserCache.Instance.ContactPersonCache.GetContactPersonsForBuilding(buildingInfo.RelatedContactPersonMasterIDs);
                        Suppliers = UserCache.Instance.ContactPersonCache.GetSupplierContactPersonsForBuilding(buildingInfo.RelatedSuppliersContactPersonMasterIDs);
                        AmountOfAssets = buildingInfo.RelatedAssets.ToString();
                        AmountOfWorkOrders = buildingInfo.RelatedWorkOrders.ToString();
                        AmountOfOverdue = buildingInfo.RelatedOverdueWorkOrders.ToString();
                        AmountOfTickets = buildingInfo.RelatedNewTickets.ToString();
                        PhotoUrl = buildingInfo.PhotoUrl;
                    });
                }
                catch (Exception)
                {
                }
            }
        }

        private void PullToRefresh()
        {
        }

        private void Update()
        {
        }

        #region Logic

        /// <summary>
        /// Read from the cached settings on every get; no change notification is raised if the
        /// setting changes later.
        /// </summary>
        public bool HasPMAccess => UserCache.Instance.Settings.HasPreventiveMaintenanceAccess;

        #endregion

        private ICommand cancelCommand;
        /// <summary>
        /// OnCancelPressed is a public field rather than an event, so any holder can assign or
        /// invoke it directly.
        /// </summary>
        public EventHandler OnCancelPressed;
        public ICommand CancelCommand
        {
            get => cancelCommand;
            private set
            {
                // Setting the same command again raises no PropertyChanged.
                if (Equals(cancelCommand, value)) return;
                cancelCommand = value;
                OnPropertyChanged(nameof(CancelCommand));
            }
        }

        public ICommand ContactClickedCommand
        {
            get => contactClickedCommand;
            set
            {
                if (Equals(contactClickedCommand, value)) return;
                contactClickedCommand = value;
                OnPropertyChanged(nameof(ContactClickedCommand));
            }
        }

        public event EventHandler OnContactsClicked;

        public ICommand OnWorkOrderTeamInboxCommand
        {
            get => onWorkOrderTeamInboxCommand;
            set
            {
                if (Equals(onWorkOrderTeamInboxCommand, value)) return;
                onWorkOrderTeamInboxCommand = value;
                OnPropertyChanged(nameof(OnWorkOrderTeamInboxCommand));
            }
        }

        public event EventHandler OnWorkOrderTeamInboxClicked;

        public ICommand OnTicketTeamInboxCommand
        {
            get => onTicketTeamInboxCommand;
            set
            {
                if (Equals(onTicketTeamInboxCommand, value)) return;
                onTicketTeamInboxCommand = value;
                OnPropertyChanged(nameof(OnTicketTeamInboxCommand));
            }
        }

        public event EventHandler OnTicketTeamInboxClicked;

        public ICommand OnOverdueCommand
        {
            get => onOverdueCommand;
            set
            {
                if (Equals(onOverdueCommand, value)) return;
                onOverdueCommand = value;
                OnPropertyChanged(nameof(OnOverdueCommand));
            }
        }

        public event EventHandler OnOverdueClicked;

        public ICommand OnAssetCommand
        {
            get => onAssetCommand;
            set
            {
                if (Equals(onAssetCommand, value)) return;
                onAssetCommand = value;
                OnPropertyChanged(nameof(OnAssetCommand));
            }
        }

        public event EventHandler OnAssetClicked;

        public ICommand OnEditBuildingCommand
        {
            get => onEditBuildingCommand;
            set
            {
                if (Equals(onEditBuildingCommand, value)) return;
                onEditBuildingCommand = value;
                OnPropertyChanged(nameof(OnEditBuildingCommand));
            }
        }

        public event EventHandler OnEditBuildingClicked;

        private Building selectedBuilding;

        /// <summary>
        /// Address and EstateAndLocation are computed from the building, so the setter raises their
        /// notifications as well; bindings to them refresh together with SelectedBuilding.
        /// </summary>
        public Building SelectedBuilding
        {
            get => selectedBuilding;
            set
            {
                if (Equals(selectedBuilding, value)) return;
                selectedBuilding = value;
                OnPropertyChanged(nameof(Address));
                OnPropertyChanged(nameof(EstateAndLocation));
                OnPropertyChanged(nameof(SelectedBuilding));
            }
        }

        public string Address => SelectedBuilding.Address;
        /// <summary>
        /// For estate "North" and location "Town" this yields "North (Town)".
        /// </summary>
        public string EstateAndLocation => $"{SelectedBuilding.EstateName} ({SelectedBuilding.LocationName})";

        public List<ExtendedMobileContactPerson> Suppliers
        {
            get => suppliers;
            set
            {
                if (Equals(suppliers, value)) return;
                suppliers = value;
                OnPropertyChanged(nameof(Suppliers));
            }
        }

        public List<ExtendedMobileContactPerson> ContactPersons
        {
            get => contactPersons;
            set
            {
                if (Equals(contactPersons, value)) return;
                contactPersons = value;
                OnPropertyChanged(nameof(ContactPersons));
            }
        }

        /// <summary>
        /// Read-only and recomputed on each get; its notification comes from the PhotoUrl setter.
        /// </summary>
        public ImageSource ImageURL
        {
            get
            {
                // A null or empty PhotoUrl falls back to the bundled placeholder through the
                // string-to-ImageSource conversion. Otherwise a fixed host segment in the URL is
                // replaced before the Uri is converted to an image source.
                return string.IsNullOrEmpty(PhotoUrl)
                           ? (ImageSource)"building_placeholder.png"
                           : new Uri(PhotoUrl.Replace("localhost:51856", "192.168.1.126:45455"));
            }
        }

        public string AmountOfWorkOrders
        {
            get => amountOfWorkOrders;
            set
            {
                // Ordinal comparison means setting "3" over "3" raises nothing, while any
                // differing text, even in case, raises the change.
                if (string.Equals(amountOfWorkOrders, value, StringComparison.Ordinal)) return;
                amountOfWorkOrders = value;
                OnPropertyChanged(nameof(AmountOfWorkOrders));
            }
        }

        public string AmountOfTickets
        {
            get => amountOfTickets;
            set
            {
                if (string.Equals(amountOfTickets, value, StringComparison.Ordinal)) return;
                amountOfTickets = value;
                OnPropertyChanged(nameof(AmountOfTickets));
            }
        }

        public string AmountOfOverdue
        {
            get => amountOfOverdue;
            set
            {
                if (string.Equals(amountOfOverdue, value, StringComparison.Ordinal)) return;
                amountOfOverdue = value;
                OnPropertyChanged(nameof(AmountOfOverdue));
            }
        }

        public string AmountOfAssets
        {
            get => amountOfAssets;
            set
            {
                if (string.Equals(amountOfAssets, value, StringComparison.Ordinal)) return;
                amountOfAssets = value;
                OnPropertyChanged(nameof(AmountOfAssets));
            }
        }

        /// <summary>
        /// Set only by the DrawingItems setter in this class.
        /// </summary>
        public bool ContainsDrawings
        {
            get => containsDrawings;
            set
            {
                if (containsDrawings == value) return;
                containsDrawings = value;
                OnPropertyChanged(nameof(ContainsDrawings));
            }
        }

        public string PhotoUrl
        {
            get => photoUrl;
            set
            {
                if (string.Equals(photoUrl, value, StringComparison.Ordinal)) return;
                photoUrl = value;
                // ImageURL is derived from PhotoUrl, so it is notified here, or the image would
                // keep showing the old source.
                OnPropertyChanged(nameof(ImageURL));
                OnPropertyChanged(nameof(PhotoUrl));
            }
        }

        private ObservableCollection<FloorItem> _DrawingItems;

        public ObservableCollection<FloorItem> DrawingItems
        {
            get => _DrawingItems;
            set
            {
                if (Equals(_DrawingItems, value)) return;
                _DrawingItems = value;
                OnPropertyChanged(nameof(DrawingItems));
                // ContainsDrawings reflects the count only at assignment. Adding to or removing
                // from the collection afterwards does not update it.
                ContainsDrawings = value.Count > 0;
            }
        }

        public List<DrawingInfo> DrawingInfos
        {
            get => drawingInfos;
            set
            {
                if (Equals(drawingInfos, value)) return;
                drawingInfos = value;
                OnPropertyChanged(nameof(DrawingInfos));
            }
        }
    }

    #endregion
}
