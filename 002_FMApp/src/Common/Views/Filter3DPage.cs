/*
 * Popup page that lists the 3D viewing options built by Filter3DViewModel. It forwards the view
 * model's filter and white-model selections to its own subscribers, passing the page as the
 * sender. Each time the list is built, it also sets a footer that depends on whether filters exist
 * and whether the full viewer is supported.
 */
using System;
using System.Collections.Generic;
using Common.Controls.Form;
using Common.Views;
using BIMProxy;
using FMApp.Common.ViewModels;



namespace FMApp.Common.Views
{
	class Filter3DPage : TablePopupPage
	{
		private Filter3DViewModel ViewModel;

		public event EventHandler<ViewElementFilter> FilterSelected;

		public event EventHandler WhiteModelSelected;

		public Filter3DPage(Filter3DViewModel viewModel)
		{
			ViewModel = viewModel;
			ViewModel.FilterSelected += ViewModel_FilterSelected;
			ViewModel.WhiteModelSelected += ViewModel_WhiteModelSelected;
			this.BindingContext = ViewModel;
			AddCloseButton("Cancel", false);
		}

		protected override List<FormSection> GetListItems()
		{
			var footer = "";
			// Three cases: no filters with full viewer support explains both modes, no support
			// shows a notice, and filters with support leave the footer empty.
			if (!ViewModel.HasFilters && ViewModel.FreeSupported)
			{
				footer = global::Common.Utilities.L.T(
					"3d_mode_message",
					"You can navigate freely in the full viewer, even when you are offline.\n\nThe simple viewer loads faster, but has less functionality and requires an internet connection.");
			}
			else if (!ViewModel.FreeSupported)
			{
				footer = global::Common.Utilities.L.T("Your device does unfortunately not support the full viewer.");
			}
			// The footer is set before the sections are returned.
			this.TableFooterText = footer;
			return ViewModel.GetSections();
		}

		private void ViewModel_WhiteModelSelected(object sender, EventArgs eventArgs)
		{
			WhiteModelSelected?.Invoke(this, EventArgs.Empty);
		}

		private void ViewModel_FilterSelected(object sender, ViewElementFilter viewElementFilter)
		{
			FilterSelected?.Invoke(this, viewElementFilter);
		}
	}
}
