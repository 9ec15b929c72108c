/*
 * Loads one building by its object master ID and shows its layer fields as an editable form. The
 * constructor creates the view model, subscribes to its send and missing-field events, and starts
 * a building request if the device is online. Callback fills the view model and creates the form
 * helper, then builds the form on the main thread. Saving raises EditBuildingSent and closes the
 * modal page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

using FMApp.Common.ViewModels;
using FM.Service;
using FMApp.Common.Models;
using Common.Extensions;
using Common.Utilities;
using Common.Controls.Form;
using FM.Common.Caching;
using static Common.DependencyServices.DependencyServiceFactory;
using static FM.Service.WS;

namespace FMApp.Common.Views
{
	public partial class EditBuildingPage : ContentPage
	{
		private EditBuildingViewModel ViewModel;
		private LayerFieldFormViewHelper FormViewHelper;
	
		public event EventHandler EditBuildingSent;


		public EditBuildingPage(int objectMasterID)
		{
			ViewModel = new EditBuildingViewModel(objectMasterID);
			BindingContext = ViewModel;
			ViewModel.SendHandler += this.Send_Clicked;
			ViewModel.MissingFieldsHandler += ViewModel_MissingFieldsHandler;
			InitializeComponent();
			NavigationPage.SetBackButtonTitle(this, Language.Translate("Back"));
			UpdateToolbarButtons();
			if (AppUtils.IsInternetAvailable())
			{
				S.BeginGetBuildingUnrestricted(objectMasterID, null, Callback);
			}
			else
			{
				// Offline: no request is made, and only the busy flag is cleared.
				ErrorHandler(null, null);
			}
		}

		private void UpdateToolbarButtons()
		{
			// Runs on the main thread because Callback may call it from the request's thread. It
			// clears the toolbar first, so repeated calls leave a single Save button.
			Device.BeginInvokeOnMainThread(() =>
			{
				ToolbarItems.Clear();
				var saveButton = new ToolbarItem
				{
					Text = L.T("Save"),
					Icon = Device.OS == TargetPlatform.iOS ? "" : "Save.png",
					Order = ToolbarItemOrder.Primary,
					Command = ViewModel.SendCommand,
				};
				ToolbarItems.Add(saveButton);
			});
		}

		private void Callback(BuildingReport result)
		{
            ViewModel.Building = new Building(result.Building);
			// Keeps the master IDs of the building's layer data in the view model alongside the
			// building itself.
			ViewModel.LayerfieldMasterIds = ViewModel.Building.LayerData.Select(l => l.LayerFieldMasterID).ToList();
			FormViewHelper = new LayerFieldFormViewHelper(ViewModel.Building.LayerData, Navigation);
			Device.BeginInvokeOnMainThread(SetupUI);
			UpdateToolbarButtons();
		}

		private void SetupUI()
		{
			GetEditItems();
		}

		private void GetEditItems()
		{
			var items = new List<FormSection>(EditView.Items);
			var layerFieldSection = FormViewHelper.GetFormSection(ViewModel.LayerFields);
			// A section with the same UID is replaced, so rebuilding never duplicates the
			// layer-field section. The new one is always appended last.
			var existingLayerFieldSection = items.FirstOrDefault(x => x.UID == layerFieldSection.UID);
			if (existingLayerFieldSection != null)
			{
				items.Remove(existingLayerFieldSection);
			}
			items.Add(layerFieldSection);
			EditView.UpdateItems(items);
		}

		private void ErrorHandler(Exception e, System.Xml.Linq.XElement xml)
		{
			IsBusy = false;
		}

		private void Send_Clicked(object sender, EventArgs e)
		{
			// Raised with null event args; subscribers get no payload.
			EditBuildingSent?.Invoke(this, null);
			Navigation.PopModalAsyncFixed(true);
		}

		void ViewModel_MissingFieldsHandler(object sender, List<string> missingFields)
		{
			// Field names are listed on one line, separated by commas, after a translated heading.
			var message = Language.Translate("The following fields are required") + ":\n\n" + string.Join(", ", missingFields);
			DisplayAlert(Language.Translate("Missing fields"), message, Language.Translate("OK"));
		}
	}
}
