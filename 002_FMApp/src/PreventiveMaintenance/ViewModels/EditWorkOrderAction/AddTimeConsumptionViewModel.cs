/*
 * Records time spent on a work order against a chosen time account and queues it as a separate
 * time-consumption action. The constructor seeds the minutes from the work order, and the form
 * binds its entries to properties by name. The time-account entry opens a selection page filled
 * from the web service, and its callbacks set the account name and ID. Persist builds a
 * TimeConsumptionMobile only after ValidateForm succeeds, and IsValid always requires a positive
 * number of minutes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Common.Controls.Form;
using Common.Controls.Form.Entries;
using Common.Utilities;
using Common.Models;
using Xamarin.Forms;
using Common.Controls;
using Common.Views;
using FMApp.PreventiveMaintenance.Views;
using Common.ViewModels;

namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction
{
	public class AddTimeConsumptionViewModel : PMActionViewModel
	{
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

		private string mTimeAccountName;

		public string TimeAccountName
		{
			get { return mTimeAccountName; }
			set
			{
				if (string.Equals(mTimeAccountName, value, StringComparison.Ordinal))
					return;

				mTimeAccountName = value;
				OnPropertyChanged(nameof(TimeAccountName));
			}
		}

		private int mTimeAccountMasterID;

		public int TimeAccountMasterID
		{
			get { return mTimeAccountMasterID; }
			set
			{
				if (mTimeAccountMasterID == value)
					return;

				mTimeAccountMasterID = value;
				OnPropertyChanged(nameof(TimeAccountMasterID));
			}
		}

		/// <summary>
		/// -1 stands for no time entered; IsValid rejects any value at or below 0.
		/// </summary>
		private int minutesRegistered = -1;

		public int MinutesRegistered
		{
			get { return minutesRegistered; }
			set
			{
				if (minutesRegistered == value)
					return;

				minutesRegistered = value;
				OnPropertyChanged(nameof(MinutesRegistered));
			}
		}

		public AddTimeConsumptionViewModel(FM.Service.WorkOrderMobile workOrder)
		{
			WorkOrder = workOrder;
            // Only a positive existing value is carried over; with 0 the field stays at -1, and
            // the user must enter a time before the form validates.
            if (workOrder.MinutesRegistered > 0)
            {
                MinutesRegistered = workOrder.MinutesRegistered;
            }
        }

		/// <summary>
		/// Time spent is always marked required here, unlike the approve form, matching the
		/// unconditional check in IsValid.
		/// </summary>
		public override List<FormSection> GetFormItems(EditWorkOrderActionPage page)
		{
			return new List<FormSection>()
			{
				new FormSection()
				{
					Title = "",
					Children = new List<FormEntry>()
					{
						new NavigateFormEntry (this, nameof(TimeAccountName), null, null)
						{
							Label = Language.Translate("Time account"),
							Orientation = NavigateFormEntry.CellOrientation.Vertical,
							Clicked = () => {TimeAccount_Tapped (); }
						},
                        new TimeDurationFormEntry(this, nameof(MinutesRegistered), null)
                        {
                            Label = global::Common.Utilities.L.T("Time spent"),
                            IsRequired = true
                        },
                        new TextMultiLineFormEntry(this, nameof(Comment), "") {Label = Language.Translate("Description"), MinimumLines = 1}
					}
				}
			};
		}

		/// <summary>
		/// Runs from the Clicked lambda; a failed account fetch or page creation is caught, and
		/// nothing is shown.
		/// </summary>
		async void TimeAccount_Tapped()
		{
			try
			{
				var items = await FM.Service.WS.S.GetTimeAccountMobilesAsync();
				var page = new SelectItemPage(global::Common.Utilities.L.T("Select time account"), items.Select(t => new ListItem() { Data = t, Name = t.Name }).ToList());
				page.Cancelled += AccountCancelled;
				page.ItemSelected += AccountSelected;
				NavigateToPage(page);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Unhooks the selection handler before closing the page, so a later selection event from
		/// that page does not reach this view model.
		/// </summary>
		void AccountCancelled(object sender, EventArgs e)
		{
			(sender as SelectItemPage).ItemSelected -= AccountSelected;
			PopPage();
		}

		void AccountSelected(object sender, ListItem e)
		{
			(sender as SelectItemPage).ItemSelected -= AccountSelected;

			// Without data the previously chosen account stays; the page is closed either way.
			if (e?.Data != null)
			{
				TimeAccountName = (e.Data as FM.Service.TimeAccountMobile).Name;
				TimeAccountMasterID = (e.Data as FM.Service.TimeAccountMobile).MasterID;
			}

			PopPage();
		}

		protected override void Persist()
		{
			// ValidateForm comes from the base class; when it fails, nothing is queued.
			if (ValidateForm())
			{
				// Amount takes the registered minutes directly, e.g. 90 for an hour and a half,
				// and the record links back to the work order through its MasterID.
				var timeConsumption = new FM.Service.TimeConsumptionMobile()
				{
					Amount = this.MinutesRegistered,
					Description = this.Comment?.Trim(),
					WorkOrderMasterID = this.WorkOrder.MasterID,
					TimeAccountMasterID = this.TimeAccountMasterID,
					TimeAccountName = this.TimeAccountName
				};

				// This constructor overload wraps the time consumption together with the work
				// order, rather than a WorkOrderMobileAction value.
				var action = new FM.PreventiveMaintenance.Caching.WorkOrderAction(WorkOrder, timeConsumption);

				// Queue first, then Fire, so the outbox processes an action it already holds.
				global::Common.Caching.Synchronization.Outbox<FM.PreventiveMaintenance.Caching.WorkOrderAction>.Instance.AddAction(action);
				global::Common.Caching.Synchronization.Outbox<FM.PreventiveMaintenance.Caching.WorkOrderAction>.Instance.Fire();
			}
		}

		protected override bool IsValid(List<string> missingFields)
		{
			// If user didn't input any time -> missing field
			if (MinutesRegistered <= 0)
				missingFields.Add(Language.Translate("Time spent"));

			return missingFields.Count == 0;
		}
	}
}
