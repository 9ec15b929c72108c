/*
 * Lists the floors of one building from the local user cache so the user can pick a floor; no
 * server call is made. UpdateList wraps each cached floor with its checked state and can append an
 * 'All floors' entry with MasterID 0. It then sets the no-data state from the resulting list.
 * Items are ordered by floor number by default and filtered by name when searching.
 */
using System;
using System.Collections.ObjectModel;
using Common.Extensions;
using Common.ViewModels;
using Common.Utilities;
using FM.Service;
using System.Linq;
using Xamarin.Forms;
using System.Windows.Input;
using FM.Common.Caching;


namespace FMApp.Common.ViewModels
{
    public class SelectFloorViewModel : ViewModelSearchable<FloorItem>
    {
        private ICommand _SortCommand;
        public ICommand SortCommand
        {
            get { return _SortCommand; }
            private set
            {
                if (object.Equals(_SortCommand, value))
                    return;
                _SortCommand = value;
                OnPropertyChanged();
            }
        }

        private int BuildingMasterId;
        private FloorItem EmptyItem;

        private int? selectedMasterID;

        private bool showAllFloors;

        public SelectFloorViewModel(int buildingMasterId, int? selectedMasterID, bool showAllFloors)
        {
            BuildingMasterId = buildingMasterId;
            // The entry is appended last in UpdateList, so its place in the shown list comes only
            // from this floor number under floor-number ordering.
            EmptyItem = new FloorItem()
            {
                BuildingMasterId = BuildingMasterId,
                MasterID = 0,
                Name = L.T("All floors"),
                FloorNumber = -1000, // Always on top
            };
            OrderBy = SortType.FloorNumber;
            PageTitle = L.T("Select floor");

            this.selectedMasterID = selectedMasterID;
            this.showAllFloors = showAllFloors;

            SortCommand = new Command(() =>
            {
            });

            UpdateList();
        }

        void UpdateList()
        {
            // When selectedMasterID is null, every item gets HasChecked false and shows no
            // accessory. Otherwise only the floor with that MasterID is checked; for example, 7
            // checks floor 7 and marks the others Empty.
            var itemList = UserCache.Instance.FloorCache.GetFloorsForBuilding(BuildingMasterId)
                .Select(x => FloorItem.From(x, selectedMasterID.HasValue, selectedMasterID == x.MasterID)).ToList();

            // The 'All floors' entry keeps HasChecked false, so it shows no accessory even when
            // selectedMasterID is 0. While it is present, NoData stays false even for a building
            // with no cached floors.
            if (showAllFloors)
                itemList.Add(EmptyItem);

            Items = new ObservableCollection<FloorItem>(itemList);

            UpdateStatus();
        }

        void UpdateStatus()
        {
            NoData = !UngroupedItems.Any();
            NoDataText = L.T("No floors");
            SetStatusChanged();
        }

        protected override bool IncludeItem(string searchString, FloorItem item)
        {
            return CalbedexUtil.ContainsWords(searchString, item.Name);
        }

        protected override string GetOrderByString(FloorItem item)
        {
            return item?.Name;
        }

        protected override int GetOrderByInteger(FloorItem item)
        {
            // A null item gets int.MaxValue instead of throwing.
            return item?.FloorNumber ?? int.MaxValue;
        }
    }

    public class FloorItem : FloorInfo
    {

        public bool Checked { get; set; }
        public bool HasChecked { get; set; }

        public AccessoryType Accessory
        {
            get
            {
                // Without a selection context no accessory is shown at all, unlike an unselected
                // item in a list that has a selection, which gets Empty.
                if (!HasChecked)
                    return AccessoryType.None;
                return Checked ? AccessoryType.Checkmark : AccessoryType.Empty;
            }
        }

        public static FloorItem From(FloorInfo f, bool hasChecked, bool @checked, double distance = double.NaN, string distanceText = "")
        {
            return new FloorItem
            {
                Name = f.Name,
                MasterID = f.MasterID,
                FloorNumber = f.FloorNumber,
                HasChecked = hasChecked,
                Checked = @checked,
                DrawingMasterIds = f.DrawingMasterIds,
                BuildingMasterId = f.BuildingMasterId,
                BIMLevelHeight = f.BIMLevelHeight,
                DrawingType = f.DrawingType,
            };
        }
    }
}
