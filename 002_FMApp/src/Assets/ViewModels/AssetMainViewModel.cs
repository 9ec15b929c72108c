/*
 * Backs the assets main page: it holds a building and room placement filter, copies it into the
 * shared asset folder cache, and passes the cache's folder list to the page through FoldersReady.
 * The constructor wires the commands and subscribes to outbox and cache events, and
 * DisposeViewModel unhooks them. Initialize should be called after construction. It sends the
 * current folders and waits for the first BuildingCache change to restore the last used building
 * and room through UpdatePlacement. Setting a building or room id resolves display names from the
 * building and room caches and copies the id into the folder cache. UpdatePlacement reloads the
 * folders when either id changed.
 */
using Common.Caching;
using Common.Caching.Synchronization;
using Common.Models;
using Common.Utilities;
using Common.ViewModels;
using FM;
using FM.Assets.Caching;
using FM.Common;
using FM.Common.Caching;
using FM.Rooms.Caching;
using FM.Service;
using FMApp.Common.Views;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace FMApp.Assets.ViewModels
{
	public class AssetMainViewModel : ViewModelBase
	{
		// Commands
		ICommand _NewAssetCommand = new Command(() => { });
		/// <summary>
		/// The field starts as a no-op command so the binding is never null before the constructor
		/// replaces it.
		/// </summary>
		public ICommand NewAssetCommand { get => _NewAssetCommand; private set { if (Equals(_NewAssetCommand, value)) { return; } _NewAssetCommand = value; OnPropertyChanged(); } }
		ICommand _QrCodeClickedCommand;
		public ICommand QrCodeClickedCommand { get => _QrCodeClickedCommand; private set { if (Equals(_QrCodeClickedCommand, value)) { return; } _QrCodeClickedCommand = value; OnPropertyChanged(); } }

		// Events
		public event EventHandler NewAsset;
		public event EventHandler<List<AssetFolder>> FoldersReady;
		public event EventHandler QrCodeClicked;

		// Properties from cache
		public AssetFolderCache Cache => UserCache.Instance.AssetFolderCache;
		public bool QrButtonVisible => UserCache.Instance.Settings.IsPreventiveMaintenanceQrEnabled;

		#region Placement
		// Filter
		AssetFilter _Filter = new AssetFilter();
		public AssetFilter Filter
		{
			get => _Filter;
			set
			{
				if (Equals(_Filter, value)) { return; }
				_Filter = value;
				// Only notifications are raised here: the name and address fields keep their old
				// values until the id setters or UpdatePlacement set them.
				OnPropertyChanged(nameof(FilterUID));
				OnPropertyChanged(nameof(FilterBuildingMasterId));
				OnPropertyChanged(nameof(FilterRoomMasterId));
				OnPropertyChanged(nameof(Filter));
				Cache.Filter = Filter;
				OnPropertyChanged(nameof(FilterBuildingName));
				OnPropertyChanged(nameof(FilterRoomName));
			}
		}
		public string FilterUID
		{
			get
			{
				// With no filter, every read returns a new GUID, so two reads never compare equal.
				// Otherwise building 12 with room 0 gives "12_0_".
				if (Filter == null) { return Guid.NewGuid().ToString(); }
				return $"{Filter.BuildingMasterId}_{Filter.RoomMasterId}_";
			}
		}

		// Name
		string _FilterBuildingName;
		public string FilterBuildingName { get => _FilterBuildingName; set { if (value == _FilterBuildingName) { return; } _FilterBuildingName = value; OnPropertyChanged(); } }
		string _FilterBuildingAddress;
		public string FilterBuildingAddress { get => _FilterBuildingAddress; set { if (value == _FilterBuildingAddress) { return; } _FilterBuildingAddress = value; OnPropertyChanged(); } }
		string _FilterRoomName;
		public string FilterRoomName { get => _FilterRoomName; set { if (value == _FilterRoomName) { return; } _FilterRoomName = value; OnPropertyChanged(); } }
		string _FilterRoomFloor;
		public string FilterRoomFloor { get => _FilterRoomFloor; set { if (value == _FilterRoomFloor) { return; } _FilterRoomFloor = value; OnPropertyChanged(); } }

		// Building & Room
		public int FilterBuildingMasterId
		{
			// Reads as 0 when there is no filter.
			get => Filter?.BuildingMasterId ?? 0;
			set
			{
				if (FilterBuildingMasterId == value) { return; }
				// The id goes to both the filter object and the cache's own building id.
				Filter.BuildingMasterId = value;
				Cache.FilterBuildingMasterId = value;
				Building building = BuildingCache.Instance.GetBuilding(value);
				// Name and address are updated only when the building is found. For an unknown id
				// the previous values stay.
				if (building != null)
				{
					FilterBuildingName = building?.Name ?? "";
					FilterBuildingAddress = building?.Address ?? "";
					OnPropertyChanged(nameof(FilterBuildingName));
					OnPropertyChanged(nameof(FilterBuildingAddress));
					OnPropertyChanged(nameof(FilterRoomName));
					OnPropertyChanged(nameof(FilterRoomFloor));
				}
				OnPropertyChanged();
			}
		}
		public int FilterRoomMasterId
		{
			get => Filter?.RoomMasterId ?? 0;
			set
			{
				if (FilterRoomMasterId == value) { return; }
				Filter.RoomMasterId = value;
				// Clearing the values first means an unknown room leaves them empty rather than
				// showing the previous room.
				FilterRoomName = "";
				FilterRoomFloor = "";
				// Room id 0 stands for "all rooms". Any other id shows as "Name (AreaText)" with
				// the floor text beside it.
				if (value == 0) { FilterRoomName = L.T("All rooms"); }
				else
				{
					RoomMobile room = RoomReportCache.Instance.GetRoom(value);
					if (room != null)
					{
						FilterRoomName = $"{room.Name} ({room.AreaText})";
						FilterRoomFloor = room.FloorText;
					}
				}
				Cache.FilterRoomMasterId = value;
				OnPropertyChanged(nameof(FilterRoomName));
				OnPropertyChanged(nameof(FilterRoomFloor));
				OnPropertyChanged();
			}
		}
		#endregion

		// Check access
		public bool AllowAddAsset => UserCache.Instance.Settings.AllowEditBuildingParts;
		public Outbox<AssetAction> Outbox => Outbox<AssetAction>.Instance;
		public string OutboxNumber
		{
			get
			{
				try
				{
					// Any failure while counting shows as an empty badge instead of an exception
					// in the binding.
					return Outbox.GetAllActionsCount().ToString();
				}
				catch (Exception)
				{
					return "";
				}
			}
		}
		
		public AssetMainViewModel()
		{
			PageTitle = L.T("Assets");
			PullToRefreshCommand = new Command(PullToRefresh);
			RefreshCommand = new Command(() => Update());
			NewAssetCommand = new Command(() => NewAsset?.Invoke(this, EventArgs.Empty));
			QrCodeClickedCommand = new Command(() => QrCodeClicked?.Invoke(this, EventArgs.Empty));

			Outbox.Changed += OutboxChanged;
			Outbox.Fire(true);

			Cache.Filter = Filter;
			Cache.CacheChanged += AssetFolderCache_CacheChanged;
			// StatusChanged goes to the same handler, so a status change also refreshes the status
			// text and re-sends the folder list.
			Cache.StatusChanged += AssetFolderCache_CacheChanged;
			Cache.Failed += CacheFailed;
		}
		public override void DisposeViewModel()
		{
			Cache.CacheChanged -= AssetFolderCache_CacheChanged;
			Cache.StatusChanged -= AssetFolderCache_CacheChanged;
			Cache.Failed -= CacheFailed;
			Outbox.Changed -= OutboxChanged;
		}
		#region Overridables
		public void Initialize()
		{
			FoldersUpdated(Cache.Folders);
			// One-shot subscription: the handler removes itself after the first building cache
			// change.
			BuildingCache.Instance.CacheChanged += SetBuilding_BuildingCacheChanged;
		}
		void SetBuilding_BuildingCacheChanged(object sender, EventArgs e)
		{
			UpdatePlacement(UserCache.Instance.Config.LastUsedBuildingMasterID, UserCache.Instance.Config.LastUsedRoomMasterID);
			BuildingCache.Instance.CacheChanged -= SetBuilding_BuildingCacheChanged;
		}
		#endregion
		#region Page connection
		void PullToRefresh()
		{
			IsPullingToRefresh = true;
			Update();
		}
		public void UpdatePlacement(int buildingMasterId = 0, int roomMasterId = 0)
		{
			// Only a positive building id is saved as last used. The room id is not saved here.
			if (buildingMasterId > 0)
			{
				UserCache.Instance.Config.LastUsedBuildingMasterID = buildingMasterId;
				UserCache.Instance.Config.Save();
			}
			// Building 0 keeps the current building, and room 0 or below means all rooms. For
			// example, with current building 5 and room 8, calling UpdatePlacement(0, 0) gives
			// building 5 and room 0, and changed is true because 0 differs from 8.
			int newBuildingMasterId = buildingMasterId > 0 ? buildingMasterId : FilterBuildingMasterId;
			int newRoomMasterId = roomMasterId > 0 ? roomMasterId : 0;
			bool changed = newBuildingMasterId != FilterBuildingMasterId || newRoomMasterId != FilterRoomMasterId;
			FilterBuildingMasterId = newBuildingMasterId;
			// The room setter returns early on an equal value, so setting -1 first forces it to
			// run and recompute the room name and floor, even when the new room equals the current
			// one.
			FilterRoomMasterId = -1;
			FilterRoomMasterId = newRoomMasterId;
			// The name can still be empty here when the building setter found no building or
			// skipped because the id did not change.
			if (String.IsNullOrEmpty(FilterBuildingName))
			{
				// Uses the resolved id, so a kept current building (argument 0) is looked up as well.
				var building = BuildingCache.Instance.GetBuilding(newBuildingMasterId);
				if (building != null)
				{
					FilterBuildingName = building.Name;
					FilterBuildingAddress = building.Address;
					OnPropertyChanged(nameof(FilterBuildingName));
					OnPropertyChanged(nameof(FilterBuildingAddress));
					OnPropertyChanged(nameof(FilterRoomName));
					OnPropertyChanged(nameof(FilterRoomFloor));
				}
			}
			if (changed)
			{
				// An empty list goes out first so the page drops the old placement's folders
				// before Update(true) reloads them.
				FoldersUpdated(new List<AssetFolder>());
				Update(true);
			}
		}
		#endregion
		#region Data
		void AssetFolderCache_CacheChanged(object sender, object e)
		{
			UpdateBusy();
			FoldersUpdated(Cache.Folders);
		}
		void CacheFailed(object sender, EventArgs eventArgs) => UpdateBusy();
		#endregion
		#region Outbox
		void OutboxChanged(object sender, AssetAction assetAction) => OnPropertyChanged(nameof(OutboxNumber));
		#endregion
		#region Folders
		void FoldersUpdated(List<AssetFolder> folders) => FoldersReady?.Invoke(this, folders);

		// Status
		void UpdateBusy()
		{
			var folders = Cache.Folders;
			// NoData is true for both a null and an empty folder list.
			NoData = folders == null || !folders.Any();
			UpdateNoData(Cache, false, L.T("No folders"));
			StatusText = DaluxUtil.GetUpdatedText(Cache.Updating, Cache.LastUpdated);
		}
		#endregion
		#region Refresh
		/// <summary>
		/// By default (minimal) only the folder cache is refreshed. With minimal false, the layer
		/// field and asset hierarchy caches are updated too and the outbox is fired with true. Does
		/// nothing while busy.
		/// </summary>
		public void Update(bool loadFromCache = false, bool minimal = true)
		{
			if (IsBusy) { return; }
			if (!minimal)
			{
				LayerFieldCache.Instance.Update();
				UserCache.Instance.AssetHierarchyCache.Update();
			}
			Cache.Update(loadFromCache);
			Outbox.Fire(!minimal);
			UpdateBusy();
		}
		#endregion
		#region Asset
		public AssetMobile GetNewAsset()
		{
			AssetMobile asset = RpcUtilities.GetNewAsset();
			asset.RelatedBuildingMasterID = FilterBuildingMasterId;
			asset.RelatedRoomMasterID = FilterRoomMasterId;
			return asset;
		}
		/// <summary>
		/// Returns a new filter object, so changes to it do not touch this page's Filter. Placement
		/// comes from the current filter and classification from the folder.
		/// </summary>
		public AssetFilter CreateFilterForFolder(AssetFolder folder)
		{
			return new AssetFilter()
			{
				BuildingMasterId = Filter.BuildingMasterId,
				FloorMasterId = Filter.FloorMasterId,
				RoomMasterId = Filter.RoomMasterId,
				ClassificationCode = folder.ClassificationCode,
				ClassificationMasterID = folder.ClassificationMasterId,
			};
		}
		#endregion
	}
}
