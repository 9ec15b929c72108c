/*
 * Lets the user tick work order priorities and hands the chosen ones to listeners of ItemsSelected
 * when the view model raises its save event. It follows the same flow as the discipline picker:
 * the list passed in sets the initial ticks, each toggle goes to the view model, and the view
 * model's list is reported on save. Exactly three priorities are offered, in a fixed order, in an
 * untitled section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Controls.Form;
using Common.Utilities;
using FM.PreventiveMaintenance.Utilities;
using FM.Service;
using FMApp.Assets.ViewModels;
using Xamarin.Forms;

namespace FMApp.Assets.Views
{
	public partial class SelectWorkOrderPriorityPage : ContentPage
	{
		SelectWorkOrderPriorityViewModel ViewModel;
		List<WorkOrderPriorityEnum> SelectedPriorities;

		public event EventHandler<List<WorkOrderPriorityEnum>> ItemsSelected;

		public SelectWorkOrderPriorityPage (List<WorkOrderPriorityEnum> selectedPriorities)
		{
			SelectedPriorities = selectedPriorities;
			ViewModel = new SelectWorkOrderPriorityViewModel(selectedPriorities);
			ViewModel.SaveClicked += ViewModel_SaveClicked;
			BindingContext = ViewModel;
			InitializeComponent ();

			SetupUI();

			NavigationPage.SetBackButtonTitle(this, Language.Translate("Back"));
		}

		void ViewModel_SaveClicked (object sender, EventArgs e)
		{	
			// Reports the view model's selection rather than the constructor's list.
			ItemsSelected?.Invoke(this, ViewModel.SelectedPriorities);
		}

		private void SetupUI()
		{
			// Only these three values become rows, in this order.
			var priorities = new List<WorkOrderPriorityEnum>{WorkOrderPriorityEnum.NUMBER1, WorkOrderPriorityEnum.NUMBER2, WorkOrderPriorityEnum.NUMBER3};
			Device.BeginInvokeOnMainThread (() => {
				var PrioritySection = new FormSection ();

				foreach (WorkOrderPriorityEnum Priority in priorities)
				{
					var entry = new BoolFormEntry
					{
						Label = WorkOrderUtilities.PriorityToString(Priority),
						Value = SelectedPriorities.Contains(Priority)
					};

					// Each toggle passes its own priority and new state to the view model.
					entry.ValueChanged += (sender, selected) => Selection_Changed(entry, selected, Priority);

					PrioritySection.Children.Add (entry);
				}

				EditView.Items = new List<FormSection>
				{
					PrioritySection
				};
			});

			if (Device.RuntimePlatform == Device.iOS)
			{
				SaveButton.Icon = null;
			}
		}

		private void Selection_Changed (BoolFormEntry entry,  bool selected, WorkOrderPriorityEnum Priority)
		{
			ViewModel.UpdateSelection (Priority, selected);
		}
	}
}
