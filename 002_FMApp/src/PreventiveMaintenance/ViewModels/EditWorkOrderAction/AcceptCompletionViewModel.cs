/*
 * Collects a note, a time account, the minutes spent and photos for approving a completed work
 * order, then queues an Approve action for synchronization. GetFormItems binds each form entry to
 * a property by name. Tapping the time-account entry fetches accounts from the web service and
 * opens a selection page, and that page's events write the chosen name and ID back. Persist copies
 * the collected values onto the shared WorkOrder and hands it to the outbox. IsValid requires
 * minutes only when the user's settings require time registration.
 */
using Common.Controls.Form;
using Common.Controls.Form.Entries;
using Common.Models;
using Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Common.ViewModels;
using Xamarin.Forms;
using Common.Views;
using Common.Controls;
using FMApp.PreventiveMaintenance.Views;

namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction
{
	public class AcceptCompletionViewModel : PMActionViewModel
	{
		string comment;
		public string Comment
		{
			get { return comment; }
			set
			{
				// Ordinal equality skips redundant PropertyChanged notifications when the bound
				// entry writes back the same text; two nulls count as equal.
				if (string.Equals(comment, value, StringComparison.Ordinal))
					return;

				comment = value;
				OnPropertyChanged(nameof(Comment));
			}
		}

		/// <summary>
		/// -1 marks that no time has been entered yet; IsValid treats any value of 0 or below as
		/// missing when registration is required.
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

		public AcceptCompletionViewModel(FM.Service.WorkOrderMobile workOrder)
		{
			WorkOrder = workOrder;
		}

		public override List<FormSection> GetFormItems(EditWorkOrderActionPage page)
		{
			// One untitled section; each entry binds to a property through its nameof name, so
			// these bindings must stay in step with the property names. Time spent is required
			// only when the user's settings say so, matching the check in IsValid.
			return new List<FormSection>()
			{
				new FormSection()
				{
					Title = "",
					Children = new List<FormEntry>()
					{
						new TextMultiLineFormEntry(this, nameof(Comment), "") {Label = Language.Translate("Note"), MinimumLines = 1},
						new NavigateFormEntry (this, nameof(TimeAccountName), null, null)
						{
							Label = Language.Translate("Time account"),
							Orientation = NavigateFormEntry.CellOrientation.Vertical,
							Clicked = () => {TimeAccount_Tapped (); }
						},
                        new TimeDurationFormEntry(this, nameof(MinutesRegistered), null)
                        {
                            Label = global::Common.Utilities.L.T("Time spent"),
                            IsRequired = FM.Common.Caching.UserCache.Instance.Settings.TimeRegistrationRequired
                        },
                        new PhotoFormEntry(page, this, nameof(Photos))
					}
				}
			};
		}

		/// <summary>
		/// async void because it runs from the entry's Clicked callback; any exception from loading
		/// accounts or building the page is caught and ignored, so no page opens.
		/// </summary>
		async void TimeAccount_Tapped()
		{
			try
			{
				var items = await FM.Service.WS.S.GetTimeAccountMobilesAsync();
				// Each account object is kept in ListItem.Data so AccountSelected can read its
				// Name and MasterID back.
				var page = new SelectItemPage(global::Common.Utilities.L.T("Select time account"), items.Select(t => new ListItem() { Data = t, Name = t.Name }).ToList());
				page.Cancelled += AccountCancelled;
				page.ItemSelected += AccountSelected;
				NavigateToPage(page);
			}
			catch (Exception)
			{
			}
		}

		void AccountCancelled(object sender, EventArgs e)
		{
			(sender as SelectItemPage).ItemSelected -= AccountSelected;
			PopPage();
		}

		void AccountSelected(object sender, ListItem e)
		{
			(sender as SelectItemPage).ItemSelected -= AccountSelected;

			// A selection without data leaves the previously chosen account untouched, but the
			// page is still popped below.
			if (e?.Data != null)
			{
				TimeAccountName = (e.Data as FM.Service.TimeAccountMobile).Name;
				TimeAccountMasterID = (e.Data as FM.Service.TimeAccountMobile).MasterID;
			}

			PopPage();
		}

		protected override void Persist()
		{
			// Values are written onto the same WorkOrder instance that the action wraps; when time
			// is not required and nothing was entered, -1 is copied here as MinutesRegistered.
			WorkOrder.MinutesRegistered = MinutesRegistered;
			WorkOrder.TimeAccountName = TimeAccountName;
			WorkOrder.TimeAccountMasterID = TimeAccountMasterID;
            // Trim drops surrounding whitespace, e.g. "  done " becomes "done"; a null note stays
            // null.
            WorkOrder.CompletionMessage = Comment?.Trim();
			// Every photo's edited bytes become one MobilePhoto, replacing any list already on the
			// work order; no photos gives an empty list.
			WorkOrder.Photos = Photos.Select(x => new FM.Service.MobilePhoto()
			{
				Data = x.EditedImageBytes,
			}).ToList();

			var action = new FM.PreventiveMaintenance.Caching.WorkOrderAction(WorkOrder, FM.PreventiveMaintenance.Caching.WorkOrderMobileAction.Approve);

			// The action is added before Fire so the outbox already holds it when processing is
			// triggered.
			global::Common.Caching.Synchronization.Outbox<FM.PreventiveMaintenance.Caching.WorkOrderAction>.Instance.AddAction(action);
			global::Common.Caching.Synchronization.Outbox<FM.PreventiveMaintenance.Caching.WorkOrderAction>.Instance.Fire();
		}

		protected override bool IsValid(List<string> missingFields)
		{
			// If time registration is required and user didn't input any time -> missing field
			if (MinutesRegistered <= 0 && FM.Common.Caching.UserCache.Instance.Settings.TimeRegistrationRequired)
				missingFields.Add(Language.Translate("Time spent"));

			return missingFields.Count == 0;
		}
	}
}
