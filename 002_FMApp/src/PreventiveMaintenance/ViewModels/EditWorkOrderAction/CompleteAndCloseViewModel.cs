/*
 * Collects the details for completing and closing a work order (note, time account, minutes spent,
 * photos and optional messages to reporter and supplier) and queues them as one CompleteAndClose
 * action. The constructor reads the work order to decide whether the message fields apply.
 * GetFormItems builds form sections bound by property name to this view model. The time-account
 * entry pushes a selection page whose handlers fill in the account name and ID. On submission,
 * IsValid checks the time requirement, then Persist copies the collected values onto the work
 * order, adds the action to the outbox and fires it.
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

namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction
{
	public class CompleteAndCloseViewModel: PMActionViewModel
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
		/// Starts at -1 so an untouched duration counts as not entered; IsValid rejects any value
		/// of 0 or below when time registration is required.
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

		bool _showMessageToReporter;
		public bool ShowMessageToReporter
		{
			get { return _showMessageToReporter; }
			set
			{
				if (_showMessageToReporter == value)
					return;
				_showMessageToReporter = value;
				OnPropertyChanged("ShowMessageToReporter");
			}
		}

		bool _showMessageToSupplier;
		public bool ShowMessageToSupplier
		{
			get { return _showMessageToSupplier; }
			set
			{
				if (_showMessageToSupplier == value)
					return;
				_showMessageToSupplier = value;
				OnPropertyChanged("ShowMessageToSupplier");
			}
		}

		public string _messageToReporter;
		public string MessageToReporter
		{
			get { return _messageToReporter; }
			set
			{
				if (string.Equals(_messageToReporter, value, StringComparison.Ordinal) )
					return;
				_messageToReporter = value;
				OnPropertyChanged("MessageToReporter");
				// Unlike the other fields, which reach the work order only in Persist, this
				// message is written onto the work order as soon as it changes.
				WorkOrder.MessageToReporter = value;
			}
		}

		string _messageToSupplier;
		public string MessageToSupplier
		{
			get { return _messageToSupplier; }
			set
			{
				if (string.Equals(_messageToSupplier, value, StringComparison.Ordinal) )
					return;
				_messageToSupplier = value;
				OnPropertyChanged("MessageToSupplier");
				// Same immediate write-through as the reporter message, but stored in the work
				// order's MessageToExternal field.
				WorkOrder.MessageToExternal = value;
			}
		}

		public CompleteAndCloseViewModel(WorkOrderMobile workOrder)
		{
			WorkOrder = workOrder;
			// The reporter message applies only when the work order has at least one related
			// help-desk ID; a null or empty list leaves it off.
			ShowMessageToReporter = workOrder.RelatedHelpDeskMasterIDs != null && workOrder.RelatedHelpDeskMasterIDs.Count > 0;
			// The supplier message applies only when an assigned company ID above zero is set.
			ShowMessageToSupplier = workOrder.AssignedCompanyMasterID > 0;
		}

		public override List<FormSection> GetFormItems(EditWorkOrderActionPage page)
		{
			// Runs before IncludeAddReporting, CompletionLabelText and CompletionButtonText are
			// read further down.
			SetupAddReportingFooter();
			// Sections come in a fixed order: the main entries, then the message section only if
			// either show flag is set, then the add-reporting section only if IncludeAddReporting
			// is true. A skipped section contributes an empty list, so the result holds one to
			// three sections.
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
				ShowMessageToReporter || ShowMessageToSupplier ?
				new List<FormSection>
				{
					new FormSection
					{
						Title = "",
						Children = new List<FormEntry>
						{
							new TextMultiLineFormEntry(this, nameof(MessageToReporter), nameof(ShowMessageToReporter))
							{
								Label = Language.Translate("Message to reporter"),
								MinimumLines = 3
							}, new TextMultiLineFormEntry(this, nameof(MessageToSupplier), nameof(ShowMessageToSupplier))
							{
								Label = Language.Translate("Message to supplier"),
								MinimumLines = 3
							}
						}
					}
				} : new List<FormSection>()
			).Concat(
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
				// Accounts are fetched again on every tap. Each becomes a list item carrying the
				// account object in Data so AccountSelected can read it back.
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
		/// Detaches the selection handler before closing the picker, so a later selection on that
		/// page no longer updates this view model.
		/// </summary>
		void AccountCancelled(object sender, EventArgs e)
		{
			(sender as SelectItemPage).ItemSelected -= AccountSelected;
			PopPage();
		}

		void AccountSelected(object sender, ListItem e)
		{
			(sender as SelectItemPage).ItemSelected -= AccountSelected;
			// A null item, or one without Data, keeps the previous account. The picker is popped
			// either way.
			if (e?.Data != null)
			{
				TimeAccountName = (e.Data as TimeAccountMobile).Name;
				TimeAccountMasterID = (e.Data as TimeAccountMobile).MasterID;
			}
			PopPage();
		}

		protected override void Persist()
		{
			// Minutes are copied as entered, so -1 reaches the work order when time registration
			// is not required and no duration was set.
			WorkOrder.MinutesRegistered = MinutesRegistered;
			WorkOrder.TimeAccountName = TimeAccountName;
			WorkOrder.TimeAccountMasterID = TimeAccountMasterID;
			// Trimming keeps a null note null; a note of only spaces becomes an empty string.
			WorkOrder.CompletionMessage = Comment?.Trim();
			// Each photo is sent as its edited image bytes; an empty collection gives an empty
			// list.
			WorkOrder.Photos = Photos.Select(x => new MobilePhoto { Data = x.EditedImageBytes }).ToList();
			var action = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.CompleteAndClose);
			// The action is added to the shared outbox instance first, and Fire is then called on
			// that same instance.
			Outbox<WorkOrderAction>.Instance.AddAction(action);
			Outbox<WorkOrderAction>.Instance.Fire(false);
		}

		/// <summary>
		/// Appends to the caller's list instead of clearing it, so entries already in it also make
		/// the result false. For example, minutes left at -1 with registration required adds "Time
		/// spent" and returns false.
		/// </summary>
		protected override bool IsValid(List<string> missingFields)
		{
			// Must not be 0 or less
			if(MinutesRegistered <= 0 && UserCache.Instance.Settings.TimeRegistrationRequired)
				missingFields.Add(Language.Translate("Time spent"));

			return missingFields.Count == 0;
		}
	}
}
