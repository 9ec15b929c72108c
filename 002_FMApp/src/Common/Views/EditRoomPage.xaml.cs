/*
 * Shows an editable form for one room's layer fields and lets the user save it. The constructor
 * hooks the view model's send and missing-field events, builds the Save toolbar item, and, when
 * online, starts an asynchronous room fetch. Callback stores the fetched room, builds the form
 * helper and renders the form on the main thread. When the view model raises its send event, the
 * page notifies its own subscribers and closes itself.
 */
using Common.Controls.Form;
using Common.Extensions;
using Common.Utilities;
using FMApp.Common.ViewModels;
using FM.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.Common.Views
{
	public partial class EditRoomPage : ContentPage
	{
		public event EventHandler EditRoomSent;

		private EditRoomViewModel ViewModel;
		private LayerFieldFormViewHelper FormViewHelper;

		public EditRoomPage(Int32 objectMasterID)
		{
			ViewModel = new EditRoomViewModel(objectMasterID);
			this.BindingContext = ViewModel;
			ViewModel.SendHandler +=
				Send_Clicked;
			ViewModel.MissingFieldsHandler +=
				ViewModel_MissingFieldsHandler;
			InitializeComponent();
			NavigationPage.SetBackButtonTitle(this, Language.Translate("Back"));

			// The toolbar is built once here, before any data arrives, and again in Callback.
			UpdateToolbarButtons();

			if (global::Common.DependencyServices.DependencyServiceFactory.AppUtils.IsInternetAvailable())
			{
				FM.Service.WS.S.BeginGetRoomMobile(
					objectMasterID,
					null,
					Callback);
			}
			else
			{
				// Offline, only IsBusy is cleared, so the form stays empty.
				ErrorHandler(null, null);
			}
		}

		private void UpdateToolbarButtons()
		{
			Device.BeginInvokeOnMainThread(
				() =>
				{
					// Clearing first keeps repeated calls from adding a second Save button.
					ToolbarItems.Clear();
					var sendButton = new ToolbarItem
					{
						Text = L.T("Save"),
						Icon = Device.OS == TargetPlatform.iOS
							? ""
							: "Save.png",
						Order = ToolbarItemOrder.Primary,
						Command = ViewModel.SendCommand,
					};
					ToolbarItems.Add(sendButton);
				});
		}

		private void Callback(RoomMobile result)
		{
			ViewModel.Room = result;
			ViewModel.LayerfieldMasterIds = result.LayerData.Select(l => l.LayerFieldMasterID).ToList();

			// FormViewHelper must be assigned before SetupUI runs, because GetEditItems depends on
			// it.
			FormViewHelper = new LayerFieldFormViewHelper(result.LayerData, Navigation);
			Device.BeginInvokeOnMainThread(SetupUI);
			UpdateToolbarButtons();
		}

		private void SetupUI()
		{
			GetEditItems();
		}

		private void GetEditItems()
		{
			var sections = new List<FormSection>(EditView.Items);
			var layerFieldSection = FormViewHelper.GetFormSection(ViewModel.LayerFields);
			layerFieldSection.Title = "";
			// A section with the same UID replaces the earlier one, so rebuilding never duplicates
			// the layer-field section; other sections stay in order.
			var existing = sections.FirstOrDefault(x => x.UID == layerFieldSection.UID);
			if (existing != null)
			{
				sections.Remove(existing);
			}
			sections.Add(layerFieldSection);

			EditView.UpdateItems(sections);
		}

		private void ErrorHandler(Exception e, System.Xml.Linq.XElement xml)
		{
			IsBusy = false;
		}

		private void Send_Clicked(object sender, EventArgs e)
		{
			// Subscribers are notified before the page is popped from the navigation stack.
			EditRoomSent?.Invoke(this, null);
			Navigation.PopAsyncFixed(true);
		}

		private void ViewModel_MissingFieldsHandler(object sender, List<string> missingFields)
		{
			var message = Language.Translate("The following fields are required") + ":\n\n" + string.Join(", ", missingFields);
			DisplayAlert(Language.Translate("Missing fields"), message, Language.Translate("OK"));
		}
	}
}
