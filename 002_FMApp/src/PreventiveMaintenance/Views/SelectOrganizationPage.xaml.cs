/*
 * Builds one list of rows for a single OrganisationObjectType from the user's organisation cache,
 * filtered by the optional section, agreement and building ids, and keeps the full list for
 * searching. Each row carries its source object, so ItemSelected gives the caller a section,
 * section user, agreement, company, account or project typed as object. The Remove toolbar item is
 * kept only when something is already selected, and it raises ItemRemoved with the page's type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Utilities;
using FM.Common.Caching;
using FM.Service;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.PreventiveMaintenance.Views
{
	/// <summary>
	/// Picks a section, section user, service agreement, external executor, account or project from
	/// the organisation cache. Section users are those of the given section, an agreement limits
	/// the executors to its company, and a building limits the projects to those on it. The chosen
	/// row is marked; Remove clears the choice.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SelectOrganizationPage : ContentPage
	{
		/// <summary>
		/// Text and Detail are properties so list cells can bind to them; Item is the object
		/// returned when the row is tapped.
		/// </summary>
		class Row
		{
			public string Text { get; set; }
			public string Detail { get; set; }
			public object Item;
		}

		readonly OrganisationObjectType type;
		readonly List<Row> rows;

		public event EventHandler<object> ItemSelected;
		public event EventHandler<OrganisationObjectType> ItemRemoved;

		public SelectOrganizationPage(OrganisationObjectType type, int selectedMasterId, int sectionMasterId = 0, int serviceAgreementMasterId = 0, int buildingMasterId = 0)
		{
			this.type = type;
			InitializeComponent();
			Title = L.T(type.ToString());

			var organisation = UserCache.Instance.OrganisationCache;
			rows = GetRows(organisation, sectionMasterId, serviceAgreementMasterId, buildingMasterId, selectedMasterId);
			// A selectedMasterId of 0 or less means nothing is chosen, so there is nothing to
			// remove.
			if (selectedMasterId <= 0)
				ToolbarItems.Remove(RemoveButton);
			ItemsView.ItemsSource = rows;
		}

		List<Row> GetRows(OrganisationCache organisation, int sectionMasterId, int serviceAgreementMasterId, int buildingMasterId, int selectedMasterId)
		{
			// Each case maps its objects to (id, name, detail, object); a missing collection in
			// the cache counts as empty.
			IEnumerable<(int MasterID, string Name, string Detail, object Item)> items;
			switch (type)
			{
				case OrganisationObjectType.Section:
					items = (organisation.Sections ?? new List<Section>()).Select(x => (x.MasterID, x.Name, "", (object)x));
					break;
				case OrganisationObjectType.SectionUser:
					// A section id of 0 or less lists every user; 7 keeps only the users whose
					// SectionID is 7.
					items = (organisation.SectionUsers ?? new List<SectionUser>())
						.Where(x => sectionMasterId <= 0 || x.SectionID == sectionMasterId)
						.Select(x => (x.MasterID, x.Name, x.Email, (object)x));
					break;
				case OrganisationObjectType.ServiceAgreement:
					items = (organisation.ServiceContracts ?? new List<RPC_ServiceAgreement>()).Select(x => (x.MasterID, x.Name, "", (object)x));
					break;
				case OrganisationObjectType.ExternalExecutor:
					// An agreement id that matches nothing, 0 included, leaves every executor; a
					// matched agreement keeps only the company whose MasterID equals its
					// CompanyMasterID.
					var agreement = organisation.ServiceContracts?.FirstOrDefault(x => x.MasterID == serviceAgreementMasterId);
					items = (organisation.ExternalExecutors ?? new List<RPC_Company>())
						.Where(x => agreement == null || x.MasterID == agreement.CompanyMasterID)
						.Select(x => (x.MasterID, x.Name, "", (object)x));
					break;
				case OrganisationObjectType.Account:
					items = (organisation.Accounts ?? new List<RPC_Account>()).Select(x => (x.MasterID, x.Name, x.AccountNumber, (object)x));
					break;
				// Every type not listed above gets projects.
				default:
					// A project stays when no building is given, when it has no building list, or
					// when the list holds the building; for building 12, a project on 12 and 15
					// stays, and one on 15 only is dropped.
					items = (organisation.Projects ?? new List<RPC_Project>())
						.Where(x => buildingMasterId <= 0 || x.BuildingMasterIDs == null || x.BuildingMasterIDs.Count == 0 || x.BuildingMasterIDs.Contains(buildingMasterId))
						.Select(x => (x.MasterID, x.Name, "", (object)x));
					break;
			}
			// The selected row gets a check mark before its name, and the mark becomes part of
			// Text.
			return items.Select(x => new Row
			{
				Text = (x.MasterID == selectedMasterId ? "✓ " : "") + x.Name,
				Detail = x.Detail,
				Item = x.Item
			}).ToList();
		}

		void SearchTextChanged(object sender, TextChangedEventArgs e)
		{
			// Filters the full rows list each time, so deleting search text brings rows back; null
			// text counts as empty.
			ItemsView.ItemsSource = rows.Where(x => (e.NewTextValue ?? "").ContainsWords(x.Text, x.Detail)).ToList();
		}

		void ItemsView_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			// The selection is cleared so the tapped row does not stay highlighted.
			ItemsView.SelectedItem = null;
			if (e.Item is Row row)
				ItemSelected?.Invoke(this, row.Item);
		}

		void RemoveButton_Clicked(object sender, EventArgs e)
		{
			ItemRemoved?.Invoke(this, type);
		}
	}
}
