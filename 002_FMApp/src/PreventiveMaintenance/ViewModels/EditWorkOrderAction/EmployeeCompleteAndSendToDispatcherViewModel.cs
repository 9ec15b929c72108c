/*
 * Collects a note, time account, minutes spent and photos when an employee finishes work on an
 * order, and queues them as a work-order action. GetFormItems builds the entry section plus an
 * optional add-reporting section. Tapping the time-account entry fetches accounts and pushes a
 * picker whose handlers store the chosen name and ID. On submission, IsValid checks the time
 * requirement, then Persist copies the values onto the work order, adds a RegisterPartialProgress
 * action to the outbox and fires it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Caching.Synchronization;
using Common.Controls;
using Common.Controls.Form;
using Common.Controls.Form.Entries;
using Common.Extensions;
using Common.Models;
using Common.Utilities;
using Common.ViewModels;
using Common.Views;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.PreventiveMaintenance.Views;
using Xamarin.Forms;

namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction
{
	public class EmployeeCompleteAndSendToDispatcherViewModel : PMActionViewModel
	{
		string _comment;
		public string Comment
		{
			get { return _comment; }
			set
			{
				if (string.Equals(_comment, value, StringComparison.Ordinal) )
					return;
				_comment = value;
				OnPropertyChanged("Comment");
			}
		}

		/// <summary>
		/// -1 marks that no duration was entered; 0 or below fails validation when time
		/// registration is required.
		/// </summary>
		int _minutesRegistered = -1;
		public int MinutesRegistered
		{
			get { return _minutesRegistered; }
			set
			{
				if (_minutesRegistered == value)
					return;
				_minutesRegistered = value;
				OnPropertyChanged("MinutesRegistered");
			}
		}

		string _timeAccountName;
		public string TimeAccountName
		{
			get { return _timeAccountName; }
			set
			{
				if (string.Equals(_timeAccountName, value, StringComparison.Ordinal) )
					return;
				_timeAccountName = value;
				OnPropertyChanged("TimeAccountName");
			}
		}

		int _timeAccountMasterID;
		public int TimeAccountMasterID
		{
			get { return _timeAccountMasterID; }
			set
			{
				if (_timeAccountMasterID == value)
					return;
				_timeAccountMasterID = value;
				OnPropertyChanged("TimeAccountMasterID");
			}
		}

		System.Collections.ObjectModel.ObservableCollection<PhotoFile> _photos = new System.Collections.ObjectModel.ObservableCollection<PhotoFile>();
		public System.Collections.ObjectModel.ObservableCollection<PhotoFile> Photos
		{
			get { return _photos; }
			set
			{
				if (Equals(_photos, value) )
					return;
				_photos = value;
				OnPropertyChanged("Photos");
			}
		}

		public EmployeeCompleteAndSendToDispatcherViewModel(WorkOrderMobile workOrder)
		{
			WorkOrder = workOrder;
		}

		public override List<FormSection> GetFormItems(EditWorkOrderActionPage page)
		{
			// Runs before IncludeAddReporting and the completion label and button texts are read
			// below.
			SetupAddReportingFooter();
			// The entry section always comes first. The add-reporting section is appended only
			// when IncludeAddReporting is true; otherwise an empty list is concatenated.
			return new List<FormSection>
			{
				new FormSection
				{
					Title = "",
					Children = new List<FormEntry>
					{
						new TextMultiLineFormEntry(this, nameof(Comment), "")
						{
							Label = Language.Translate("Note"),
							MinimumLines = 1,
						},
						new NavigateFormEntry(this, nameof(TimeAccountName))
						{
							Label = Language.Translate("Time account"),
							Orientation = NavigateFormEntry.CellOrientation.Stacked,
							Clicked = () => TimeAccount_Tapped()
						},
						new TimeDurationFormEntry(this,nameof(MinutesRegistered))
						{
							Label = L.T("Time spent"),
							IsRequired = UserCache.Instance.Settings.TimeRegistrationRequired,
						},
						new PhotoFormEntry(page, this, nameof(Photos), new ActionSheetItem[]{ })
					},
				}
			}.Concat(
				IncludeAddReporting ?
				new List<FormSection>
				{
					new FormSection
					{
						Title = CompletionLabelText,
						Children = new List<FormEntry>
						{
							new NavigateFormEntry(this, nameof(AddReportingProperty))
							{
								Label = CompletionButtonText,
								Image = "Plus.png",
								ImageTintColor = CalbedexUtil.CalbedexDarkGreenColor,
								LabelColor = CalbedexUtil.CalbedexDarkGreenColor,
								CellAccessory = AccessoryType.BasicDrillIn,
								Clicked = AddReporting
							}
						}
					}
				} : new List<FormSection>()
			).ToList();
		}

		async void TimeAccount_Tapped()
		{
			try
			{
				// Accounts are fetched on each tap. Each becomes a list item holding the account
				// in Data, which AccountSelected reads back.
				var accounts = await WS.S.GetTimeAccountMobilesAsync();
				var page = new SelectItemPage(L.T("Select time account"), accounts.Select(t => new ListItem { Data = t, Name = t.Name }).ToList());
				page.Cancelled += AccountCancelled;
				page.ItemSelected += AccountSelected;
				NavigateToPage(page);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Removes the selection handler before closing the picker, so that page no longer updates
		/// this view model.
		/// </summary>
		void AccountCancelled(object sender, EventArgs e)
		{
			(sender as SelectItemPage).ItemSelected -= AccountSelected;
			PopPage();
		}

		void AccountSelected(object sender, ListItem e)
		{
			(sender as SelectItemPage).ItemSelected -= AccountSelected;
			// Without selected data the stored account stays unchanged; the page is popped in both
			// cases.
			if (e?.Data != null)
			{
				TimeAccountName = (e.Data as TimeAccountMobile).Name;
				TimeAccountMasterID = (e.Data as TimeAccountMobile).MasterID;
			}
			PopPage();
		}

		protected override void Persist()
		{
			// Minutes are copied as entered, so -1 is stored when time is not required and no
			// duration was set.
			WorkOrder.MinutesRegistered = MinutesRegistered;
			WorkOrder.TimeAccountName = TimeAccountName;
			WorkOrder.TimeAccountMasterID = TimeAccountMasterID;
			// Trimming keeps a null note null; a note of only spaces becomes an empty string.
			WorkOrder.CompletionMessage = Comment?.Trim();
			WorkOrder.Photos = Photos.Select(x => new MobilePhoto { Data = x.EditedImageBytes }).ToList();
			// The action type queued for this form is RegisterPartialProgress, and that is the
			// value the outbox receives.
			var action = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.RegisterPartialProgress);
			Outbox<WorkOrderAction>.Instance.AddAction(action);
			Outbox<WorkOrderAction>.Instance.Fire(false);
		}

		/// <summary>
		/// Adds to the caller's list and returns true only if the list ends up empty. For example,
		/// with time required and MinutesRegistered at 0, "Time spent" is added and false is
		/// returned.
		/// </summary>
		protected override bool IsValid(List<string> missingFields)
		{
			// Must not be 0 or less
			if (MinutesRegistered <= 0 && UserCache.Instance.Settings.TimeRegistrationRequired)
				missingFields.Add(Language.Translate("Time spent"));

			return missingFields.Count == 0;
		}
	}
}
