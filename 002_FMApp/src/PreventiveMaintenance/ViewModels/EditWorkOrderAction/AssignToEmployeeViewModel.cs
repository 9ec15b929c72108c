/*
 * Lets the user pick an employee from the own company's cached list, add a note and photos, and
 * queue an AssignToUser action for the work order. The selection page's callback replaces Employee
 * and raises a change for EmployeeName, which the navigate entry displays. Persist copies the
 * employee's MasterID, the note and the photos onto the work order. IsValid requires that an
 * employee has been picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Common.Controls.Form;
using Common.Controls.Form.Entries;
using Common.Models;
using Common.Utilities;
using Xamarin.Forms;
using Common.Controls;
using Common.Views;
using FMApp.PreventiveMaintenance.Views;

namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction
{
	public class AssignToEmployeeViewModel : PMActionViewModel
	{
		/// <summary>
		/// Plain field with no change notification, so code that sets it must raise PropertyChanged
		/// for EmployeeName itself, as EmployeeSelected does.
		/// </summary>
		public FM.Service.CompanyUserMobile Employee;

		/// <summary>
		/// Shows an empty string until an employee is chosen.
		/// </summary>
		public string EmployeeName => Employee?.Name ?? "";

		string comment;
		public string Comment
		{
			get { return comment; }
			set
			{
				if (string.Equals(comment, value, StringComparison.Ordinal))
					return;

				comment = value;
				OnPropertyChanged(nameof(Comment));
			}
		}

		ObservableCollection<PhotoFile> photos = new ObservableCollection<PhotoFile>();
		public ObservableCollection<PhotoFile> Photos
		{
			get { return photos; }
			set
			{
				if (Equals(photos, value))
					return;

				photos = value;
				OnPropertyChanged(nameof(Photos));
			}
		}

		public AssignToEmployeeViewModel(FM.Service.WorkOrderMobile workOrder)
		{
			WorkOrder = workOrder;
		}

		public override List<FormSection> GetFormItems(EditWorkOrderActionPage page)
		{

			return new List<FormSection>()
			{
				new FormSection()
				{
					Title = "",
					Children = new List<FormEntry>()
					{
						new NavigateFormEntry (this, nameof(EmployeeName), null, null)
						{
							Label = L.T("Employee"),
							Orientation = NavigateFormEntry.CellOrientation.Vertical,
							Clicked = Employee_Tapped
						},
						new TextMultiLineFormEntry(this, nameof(Comment), "") {Label = Language.Translate("Note"), MinimumLines = 1},
						new PhotoFormEntry(page, this, nameof(Photos))
					}
				}
			};
		}

		void Employee_Tapped()
		{
			// Employees come from the organisation cache, not the web service. Each list item
			// carries the employee's MasterID, Name and Email in ID, Name and Detail, and the list
			// is sorted by name.
			var page = new SelectItemPage(L.T("Select employee"),
				FM.Common.Caching.UserCache.Instance.OrganisationCache.OwnCompanyEmployees.Select(x => new ListItem() { ID = x.MasterID, Name = x.Name, Detail = x.Email}).OrderBy(x => x.Name).ToList());
			page.ItemSelected += EmployeeSelected;
			NavigateToPage(page);
		}

		void EmployeeSelected(object sender, ListItem e)
		{
			// The page is popped before the null check, so it closes even when no item arrives.
			PopPage();

			if (e == null)
				return;

			// A new CompanyUserMobile is rebuilt from the list item's fields rather than taken
			// from the cache.
			Employee = new FM.Service.CompanyUserMobile()
			{
				Name = e.Name,
				Email = e.Detail,
				MasterID = e.ID
			};

			OnPropertyChanged(nameof(EmployeeName));
		}

		protected override void Persist()
		{
			// Only the MasterID reaches the work order; Name and Email stay local to the form.
			WorkOrder.AssignedCompanyUserMasterID = Employee.MasterID;
			WorkOrder.CompletionMessage = Comment?.Trim();
			WorkOrder.Photos = Photos.Select(x => new FM.Service.MobilePhoto()
			{
				Data = x.EditedImageBytes,
			}).ToList();

			var action = new FM.PreventiveMaintenance.Caching.WorkOrderAction(WorkOrder, FM.PreventiveMaintenance.Caching.WorkOrderMobileAction.AssignToUser);

			global::Common.Caching.Synchronization.Outbox<FM.PreventiveMaintenance.Caching.WorkOrderAction>.Instance.AddAction(action);
			global::Common.Caching.Synchronization.Outbox<FM.PreventiveMaintenance.Caching.WorkOrderAction>.Instance.Fire();
		}

		protected override bool IsValid(List<string> missingFields)
		{
			// With no employee picked, the translated "Employee" label is added to the missing
			// fields, so the form fails.
			if (Employee == null)
				missingFields.Add(Language.Translate("Employee"));

			return missingFields.Count == 0;
		}
	}
}
