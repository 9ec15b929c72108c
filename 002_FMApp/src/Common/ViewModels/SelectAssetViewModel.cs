/*
 * Shows the building parts of a building or room so the user can pick one, marking the currently
 * chosen part with a checkmark. The constructor stores the three IDs before loading, because
 * LoadData reads them to pick the request and the empty-list text. A successful reply fills Items
 * with wrapped entries and, when any exist, puts a 'No building part' entry on top. Search matches
 * name and detail, and ordering uses the name.
 */
using System.Collections.ObjectModel;
using Common.Extensions;
using Common.ViewModels;
using Common.Utilities;
using FM.Service;
using System.Linq;
using Xamarin.Forms;

namespace FMApp.Common.ViewModels
{
    public class SelectAssetViewModel : ViewModelSearchable<AssetListItem>
    {
        #region BuildingMasterID
        private int _BuildingMasterID;

        public int BuildingMasterID
        {
            get { return _BuildingMasterID; }
            set
            {
                if (_BuildingMasterID == value)
                {
                    return;
                }
                _BuildingMasterID = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region RoomMasterID
        private int _RoomMasterID;

        /// <summary>
        /// Set to select room
        /// </summary>
        public int RoomMasterID
        {
            get { return _RoomMasterID; }
            set
            {
                if (_RoomMasterID == value)
                {
                    return;
                }
                _RoomMasterID = value;
                OnPropertyChanged();
            }
        }
        #endregion // RoomMasterID

        #region AssetMasterID
        private int _AssetMasterID;

        public int AssetMasterID
        {
            get { return _AssetMasterID; }
            set
            {
                if (_AssetMasterID == value)
                {
                    return;
                }
                _AssetMasterID = value;
                OnPropertyChanged();
            }
        }
        #endregion // AssetMasterID

        public SelectAssetViewModel(int buildingMasterId, int roomMasterId, int assetMasterId)
        {
            BuildingMasterID = buildingMasterId;
            RoomMasterID = roomMasterId;
            AssetMasterID = assetMasterId;
            PageTitle = L.T("Select building part");

            // Cleared before loading so that an error reply, which changes nothing but IsBusy,
            // does not show the no-data text.
            NoData = false;
            LoadData();
        }

        void LoadData()
        {
            // With neither a building nor a room there is nothing to ask the server for, so the
            // no-data state is shown and no request is sent.
            if (BuildingMasterID == 0 && RoomMasterID == 0)
            {
                NoDataText = Language.Translate("No building selected");
                NoData = true;
                return;
            }

            // Only a room without a building gets the room text. Any nonzero building, with or
            // without a room, gets the building text.
            if (BuildingMasterID == 0 && RoomMasterID > 0)
            {
                NoDataText = Language.Translate("The room has no building parts");
            }
            else
            {
                NoDataText = Language.Translate("The building has no building parts");
            }

            IsBusy = true;

            WS.S.BeginGetBuildingParts(BuildingMasterID, RoomMasterID, (e, x) =>
            {
                IsBusy = false;
            }, result =>
            {
                // Each part is checked when its MasterID equals AssetMasterID; for example,
                // AssetMasterID 42 checks part 42 and leaves the rest unchecked.
                var items = new ObservableCollection<AssetListItem>(result.Select(x => AssetListItem.From(x, x.MasterID == AssetMasterID)));
                Items = items;
                // The 'none' entry is added only to a non-empty list, so an empty reply still ends
                // with NoData true. The entry is checked when AssetMasterID is 0.
                if (UngroupedItems.Any())
                {
                    UngroupedItems.Insert(0, new AssetListItem()
                    {
                        MasterID = 0,
                        Name = Language.Translate("No building part"),
                        Checked = this.AssetMasterID == 0,
                    });
                }
                IsBusy = false;
                NoData = !items.Any();
            });
        }

        protected override bool IncludeItem(string searchString, AssetListItem item)
        {
            return CalbedexUtil.ContainsWords(searchString, item.Name, item.Detail);
        }

        protected override string GetOrderByString(AssetListItem item)
        {
            return item.Name;
        }
    }

    public class AssetListItem : AssetItem
    {
        public bool Checked { get; set; }

        /// <summary>
        /// Computed from Checked on every read; changing Checked raises no change notification for
        /// it here.
        /// </summary>
        public AccessoryType Accessory
        {
            get
            {
                return Checked ? AccessoryType.Checkmark : AccessoryType.Empty;
            }
        }

        /// <summary>
        /// Copies the listed AssetItem fields into a new item; Checked comes from the caller, not
        /// from the source asset.
        /// </summary>
        public static AssetListItem From(AssetItem asset, bool @checked)
        {
            return new AssetListItem()
            {
                Checked = @checked,
                Detail = asset.Detail,
                MasterID = asset.MasterID,
                Name = asset.Name,
                Placement = asset.Placement,
                Classification = asset.Classification,
                HelpdeskInfo = asset.HelpdeskInfo,
            };
        }
    }
}
