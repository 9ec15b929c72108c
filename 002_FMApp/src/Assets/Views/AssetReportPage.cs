/*
 * Shows one asset's report on top of the shared report page and turns the view model's events into
 * navigation. An edit request opens a modal page for editing the asset. A delete, whether it comes
 * from the view model or from that edit page, pops this page. A toolbar refresh rebuilds the
 * toolbar, and a reply opens a bottom sheet with one button per action. The EditPressed flag is
 * set when the editor opens and cleared only when it disappears.
 */
using System;
using System.Collections.Generic;
using Common.Controls;
using Common.Extensions;
using Common.Utilities;
using FM.PreventiveMaintenance.Utilities;
using FM.Service;
using FMApp.Assets.Utilities;
using FMApp.Assets.ViewModels;
using FMApp.Common.Controls;
using FMApp.Common.Views;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;

namespace FMApp.Assets.Views
{
	public class AssetReportPage : FMReportPage
	{
		private AssetReportViewModel AssetViewModel;
		/// <summary>
		/// Stops repeated edit taps from stacking more than one editor until the open one has
		/// disappeared.
		/// </summary>
		private bool EditPressed;

		public AssetReportPage(int masterId, string title) : base (new AssetReportViewModel(masterId, title))
		{
			AssetViewModel = (AssetReportViewModel)ViewModel;
			AssetViewModel.AssetDeleted += AssetViewModel_AssetDeleted;
			AssetViewModel.EditClicked += AssetViewModelOnEditClicked;
			AssetViewModel.RefreshToolbar += OnRefreshToolbar;
			this.SetViewModel(AssetViewModel);
		}

		void OnRefreshToolbar (object sender, EventArgs e)
		{
			// Posts the rebuild to the main thread, so it works whichever thread raised the event.
			Device.BeginInvokeOnMainThread(() => ResetToolbar());
		}

		private async void AssetViewModelOnEditClicked(object sender, EventArgs eventArgs)
		{
			if (!EditPressed)
			{
				EditPressed = true;
				var page = new AddAssetPage(AssetViewModel.Asset, AssetViewModel.Cache.Report);
				// A delete made on the edit page reuses the same handler, so this report page is
				// popped as well.
				page.DeleteCompleted += AssetViewModel_AssetDeleted;
				page.Disappearing += PageOnDisappearing;
				await Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(page));
			}
		}

		public override async void ViewModel_ReplyClicked (object sender, EventArgs e)
		{
			// While an update is waiting in the outbox, only a message is shown and no actions are
			// offered.
			if (ViewModel.HasOutboxItem)
			{
				ViewModel.Message = L.T ("The task has an update in the outbox.");
				return;
			}

			var buttons = new List<BottomSheetButton>();
			foreach (var viewModelAction in ViewModel.Actions)
			{
				ImageStruct assetsActionIconStruct = AssetUtilities.DisplayNameToImage(viewModelAction);
				// Each action's display name selects its icon, tint and secondary flag, and the
				// same name is passed to Action when the button is tapped.
				buttons.Add(new BottomSheetButton() { 
					ImageSource = assetsActionIconStruct.ImageSource, 
					IsSecondary = assetsActionIconStruct.Secondary, 
					Text = viewModelAction, 
					TintColor = assetsActionIconStruct.ImageColor, 
					ButtonCommand = new Command(() => Action(viewModelAction)) });
			}

			await Navigation.PushPopupAsync(new BottomSheet(buttons));
		}

		private void PageOnDisappearing(object sender, EventArgs eventArgs)
		{
			EditPressed = false;
		}

		private void AssetViewModel_AssetDeleted(object sender, EventArgs e)
		{
			// Posted to the main thread, like the toolbar reset.
			Device.BeginInvokeOnMainThread(() => Navigation.PopAsyncFixed());
		}
	}
}
