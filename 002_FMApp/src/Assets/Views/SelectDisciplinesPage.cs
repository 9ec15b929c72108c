/*
 * Lets the user tick disciplines from the user cache and hands the chosen master IDs to listeners
 * of ItemsSelected when the view model raises its save event. The IDs passed in only set the
 * initial ticks. Each toggle goes to the view model, whose list is the one reported on save. The
 * form is filled on the main thread after InitializeComponent, since it replaces EditView's items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Controls.Form;
using Common.Utilities;
using FM.Common.Caching;
using FM.Service;
using FMApp.Assets.ViewModels;
using Xamarin.Forms;

namespace FMApp.Assets.Views
{
	public partial class SelectDisciplinesPage : ContentPage
	{
		SelectDisciplinesViewModel ViewModel;
		/// <summary>
		/// Read only to set each entry's starting value; it is not updated as the user toggles
		/// entries.
		/// </summary>
		List<int> SelectedMasterIDs;

		public event EventHandler<List<int>> ItemsSelected;

		public SelectDisciplinesPage (List<int> selectedDisciplineMasterIDs)
		{
			SelectedMasterIDs = selectedDisciplineMasterIDs;
			ViewModel = new SelectDisciplinesViewModel(selectedDisciplineMasterIDs);
			ViewModel.SaveClicked += ViewModel_SaveClicked;
			BindingContext = ViewModel;
			InitializeComponent ();

			SetupUI();

			NavigationPage.SetBackButtonTitle(this, Language.Translate("Back"));
		}

		void ViewModel_SaveClicked (object sender, EventArgs e)
		{	
			// Reports the view model's current selection, not the list given to the constructor.
			ItemsSelected?.Invoke(this, ViewModel.SelectedDisciplineMasterIDs);
		}

		private void SetupUI()
		{
			var disciplines = UserCache.Instance.AssetHierarchyCache.Disciplines;
			Device.BeginInvokeOnMainThread (() => {
				var DisciplinesSection = new FormSection 
				{
					Title = L.T("Disciplines")
				};
				// With an empty cache, a single placeholder entry is shown and the loop below adds
				// nothing.
				if (disciplines.Count == 0)
				{
					DisciplinesSection.Children.Add (new NavigateFormEntry ("<" + L.T ("No disciplines") + ">",  ""));
				}

				// Entries appear sorted by discipline name, whatever order the cache holds.
				disciplines = disciplines.OrderBy(e => e.Name).ToList ();
				foreach (DisciplineMobile discipline in disciplines)
				{
					var entry = new BoolFormEntry
					{
						Label = discipline.Name,
						Value = SelectedMasterIDs.Contains(discipline.MasterID)
					};

					// The lambda captures this iteration's discipline, so each toggle updates the
					// selection for its own row.
					entry.ValueChanged += (sender, selected) => Selection_Changed(entry, selected, discipline);

					DisciplinesSection.Children.Add (entry);
				}

				EditView.Items = new List<FormSection>
				{
					DisciplinesSection
				};
			});

			if (Device.RuntimePlatform == Device.iOS)
			{
				// On iOS the save button shows no icon.
				SaveButton.Icon = null;
			}
		}

		private void Selection_Changed (BoolFormEntry entry, bool selected, DisciplineMobile discipline)
		{
			ViewModel.UpdateSelection (discipline, selected);
		}
	}
}
