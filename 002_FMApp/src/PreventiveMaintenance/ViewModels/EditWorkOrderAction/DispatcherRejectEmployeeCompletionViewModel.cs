/*
 * Collects a note and photos for rejecting an employee's completion of a work order and queues
 * them as a RejectCompletion action. GetFormItems builds a single section holding just those two
 * entries. Persist writes the trimmed note and the photo bytes onto the work order, then adds the
 * action to the outbox and fires it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Caching.Synchronization;
using Common.Controls;
using Common.Controls.Form;
using Common.Controls.Form.Entries;
using Common.Models;
using Common.Utilities;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.PreventiveMaintenance.Views;
using Xamarin.Forms;

namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction
{
	public class DispatcherRejectEmployeeCompletionViewModel: PMActionViewModel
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

		public DispatcherRejectEmployeeCompletionViewModel(WorkOrderMobile workOrder)
		{
			WorkOrder = workOrder;
		}

		public override List<FormSection> GetFormItems(EditWorkOrderActionPage page)
		{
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
						new PhotoFormEntry(page, this, nameof(Photos), new ActionSheetItem[]{ })
					},
				}
			};
		}

		protected override void Persist()
		{
			// The note goes into the same CompletionMessage field the completion forms use and
			// replaces whatever it held; a null note stays null.
			WorkOrder.CompletionMessage = Comment?.Trim();
			// Each photo becomes its edited image bytes; with no photos the list is empty.
			WorkOrder.Photos = Photos.Select(x => new MobilePhoto { Data = x.EditedImageBytes }).ToList();
			var action = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.RejectCompletion);
			Outbox<WorkOrderAction>.Instance.AddAction(action);
			Outbox<WorkOrderAction>.Instance.Fire(false);
		}

		/// <summary>
		/// No field is required, so any form state passes, including an empty note with no photos.
		/// </summary>
		protected override bool IsValid(List<string> missingFields)
		{
			return true;
		}
	}
}
