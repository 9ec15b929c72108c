/*
 * Shows a searchable list of the assets in one folder, read from the shared asset list cache. The
 * constructor writes the filter into that cache and subscribes to its CacheChanged and Failed
 * events. DisposeViewModel must remove those handlers, because the shared cache would otherwise
 * keep this instance alive. Update asks the cache to refresh. When the cache raises CacheChanged,
 * the handler copies Cache.Assets into the bound collection and recomputes the empty-state status.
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
using FM.Service;
using FMApp.Common.Views;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace FMApp.Assets.ViewModels
{
	public class AssetListViewModel : ViewModelSearchable<AssetListItem>
	{
		// Commands
		ICommand _NewAssetCommand;
		public ICommand NewAssetCommand { get => _NewAssetCommand; private set { if (Equals(_NewAssetCommand, value)) { return; } _NewAssetCommand = value; OnPropertyChanged(); } }
		Command refreshListCommand;
		/// <summary>
		/// Created on first read and then reused. canExecute always returns true, so the command
		/// never disables itself.
		/// </summary>
		public Command RefreshListCommand => refreshListCommand ?? (refreshListCommand = new Command(execute: ExecutePullToRefresh, canExecute: () => true));

		// Events
		public event EventHandler NewAsset;

		private AssetListCache Cache => UserCache.Instance.AssetListCache;

		// Properties from cache
		public bool AllowAddAsset => UserCache.Instance.Settings.AllowEditBuildingParts;
		/// <summary>
		/// Kept only to stamp the classification onto assets created through GetNewAsset.
		/// </summary>
		public int DisplayedClassificationMasterId;
		public AssetListViewModel(AssetFilter filter, int classificationMasterId, string folderName)
		{
			DisplayedClassificationMasterId = classificationMasterId;
			PageTitle = folderName;

			RefreshCommand = new Command(() => Update());
			NewAssetCommand = new Command(() => NewAsset?.Invoke(this, null));
			OrderBy = SortType.LayerField;

			// The cache is shared, so this replaces whatever filter was set on it before.
			Cache.Filter = filter;
			Cache.CacheChanged += Cache_CacheChanged;
			Cache.Failed += Cache_Failed;

			// Runs straight away so the page has a status before the cache raises any event.
			UpdateStatus();
		}
		public override void DisposeViewModel()
		{
			Cache.CacheChanged -= Cache_CacheChanged;
			Cache.Failed -= Cache_Failed;
		}
		#region Page connection
		public void Update(bool loadFromCache = false)
		{
			// Returns early while busy, so repeated refresh requests do not start overlapping
			// cache updates.
			if (IsBusy) { return; }
			Cache.Update(loadFromCache);
			UpdateStatus();
		}

		void ExecutePullToRefresh()
		{
			IsPullingToRefresh = true;
			Update();
		}

		void Cache_CacheChanged(object sender, object e)
		{
			SetCollectionFromList(Cache.Assets);
			UpdateStatus();
		}

		void Cache_Failed(object sender, object e) => UpdateStatus();
		#endregion
		#region Data
		/// <summary>
		/// An item matches when the search words are found in its title or its detail.
		/// </summary>
		protected override bool IncludeItem(string searchString, AssetListItem item) => DaluxUtil.ContainsWords(searchString, item.Title, item.Detail);
		protected override string GetOrderByString(AssetListItem item) => item.Title;
		protected override int GetOrderByInteger(AssetListItem item) => item.MasterID;
		#endregion
		#region Status
		void UpdateStatus() => UpdateNoDataWithDefaultBehaviour(Cache, "No data", "", true);
		#endregion
		#region Asset
		public AssetMobile GetNewAsset()
		{
			AssetMobile asset = RpcUtilities.GetNewAsset();
			// Building and room are read back from the cache filter, so a filter set later on the
			// shared cache wins over the one passed to the constructor.
			asset.RelatedBuildingMasterID = Cache.Filter.BuildingMasterId;
			asset.RelatedRoomMasterID = Cache.Filter.RoomMasterId;
			asset.ClassificationMasterID = DisplayedClassificationMasterId;
			return asset;
		}
		#endregion
	}
}
