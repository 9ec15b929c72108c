/*
 * Lists the pending asset actions held in the shared outbox as searchable items, newest or oldest
 * first by creation date. The list is rebuilt by wrapping each outbox action in a new OutboxItem.
 * A rebuild happens at construction, on every outbox Changed event and on pull-to-refresh.
 * OutboxItem builds its title and detail text from the action's asset, looking up room, floor and
 * classification in the caches.
 */
using Common.Caching.Synchronization;
using Common.Utilities;
using Common.ViewModels;
using FM.Assets.Caching;
using FM.Common.Caching;
using FM.Rooms.Caching;
using FM.Service;
using FMApp.Common.Views;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace FMApp.Assets.ViewModels
{
	public class AssetOutboxViewModel : ViewModelSearchable<OutboxItem>
	{
		Command refreshListCommand;
		public Command RefreshListCommand =>
			refreshListCommand ?? (refreshListCommand = new Command(execute: ExecutePullToRefresh, canExecute: () => true));

		Outbox<AssetAction> Outbox => Outbox<AssetAction>.Instance;

		public AssetOutboxViewModel()
		{
			PageTitle = L.T("Asset outbox");
			OrderBy = SortType.CreatedDate;

			Outbox.Changed += Outbox_Changed;
			UpdateList();
			UpdateStatus();
		}
		public override void DisposeViewModel()
		{
			Outbox.Changed -= Outbox_Changed;
		}
		void Outbox_Changed(object sender, AssetAction e)
		{
			UpdateList();
			UpdateStatus();
		}
		void UpdateList()
		{
			// The busy flag is cleared on every rebuild, so the empty-state status that follows is
			// not shown as loading.
			IsBusy = false;
			// The whole collection is replaced, not merged, so every rebuild reads all actions
			// again.
			Items = new ObservableCollection<OutboxItem>(Outbox.GetAllActions().Select(x => new OutboxItem(x)));
		}
		void UpdateStatus() => UpdateNoDataWithDefaultBehaviour(Outbox, "The outbox is empty");
		#region Refresh
		void ExecutePullToRefresh()
		{
			IsPullingToRefresh = true;
			Update();
		}
		void Update()
		{
			Outbox.Fire(true);
			UpdateList();
			// Clears the indicator that ExecutePullToRefresh set.
			IsPullingToRefresh = false;
		}
		#endregion
		#region Data
		protected override bool IncludeItem(string searchString, OutboxItem item)
		{
			// Null items are never included in search results.
			if (item == null) { return false; }
			return DaluxUtil.ContainsWords(searchString, item.Title, item.Detail);
		}
		protected override DateTime? GetOrderByDate(OutboxItem item) => item.Created;
		#endregion
	}
	public class OutboxItem
	{
		public DateTime Created { get; set; }
		public string Title { get; set; }
		public string Detail { get; set; }

		public OutboxItem(AssetAction action)
		{
			Created = action.Created;
			AssetMobile asset = action.Data;
			// A room is looked up only for a positive id, and a floor only when a room was found.
			RoomMobile room = asset.RelatedRoomMasterID > 0 ? RoomReportCache.Instance.GetRoom(asset.RelatedRoomMasterID) : null;
			FloorInfo floor = room != null ? UserCache.Instance.FloorCache.GetFloor(room.FloorMasterId) : null;
			string itemDetail = "";
			// Detail examples: room "A1" on floor "2" gives "Room: A1 - Floor: 2". Floor only
			// gives "Floor: 2". With no room name and no floor name, the text falls back to the
			// placement-missing text.
			if (String.IsNullOrWhiteSpace(floor?.Name))
			{
				if (String.IsNullOrWhiteSpace(room?.Name))
				{
					itemDetail = L.T("Without placement");
				}
			}
			if (!String.IsNullOrWhiteSpace(room?.Name))
			{
				itemDetail += L.T("Room") + ": " + room.Name;
			}
			if (!String.IsNullOrWhiteSpace(floor?.Name))
			{
				if (!String.IsNullOrWhiteSpace(itemDetail))
				{
					itemDetail += " - ";
				}
				itemDetail += L.T("Floor") + ": " + floor.Name;
			}
			string description = asset.Description;
			Detail = itemDetail;
			// A description goes on a new line, or on the first line when there is no placement
			// text.
			if (!String.IsNullOrWhiteSpace(description))
			{
				if (!String.IsNullOrWhiteSpace(Detail))
				{
					Detail += "\n";
				}
				Detail = Detail + L.T("Description") + ": " + description;
			}
			string itemTitle = asset.Name;
			// A blank name is replaced by a placeholder. A known classification is appended in
			// parentheses, for example "Pump (Ventilation)".
			if (String.IsNullOrWhiteSpace(itemTitle))
			{
				itemTitle = L.T("<Name missing>");
			}
			var classification = UserCache.Instance.AssetHierarchyCache.GetClassification(asset.ClassificationMasterID);
			if (!String.IsNullOrWhiteSpace(classification?.Name))
			{
				itemTitle = itemTitle + " (" + classification.Name + ")";
			}
			Title = itemTitle;
		}
	}
}
