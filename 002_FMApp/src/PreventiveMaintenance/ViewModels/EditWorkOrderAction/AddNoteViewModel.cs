/*
 * Collects a note, an internal flag and photos, then queues an AddCommentWithAttachments action
 * that carries them on the work order. The form entries bind to the properties by name. Persist
 * writes the values onto the WorkOrder before adding the action to the outbox and firing it.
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
using FMApp.PreventiveMaintenance.Views;

namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction
{
	public class AddNoteViewModel : PMActionViewModel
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

		/// <summary>
		/// Bound to the BoolFormEntry and copied unchanged to WorkOrder.CommentMarkedInternal in
		/// Persist.
		/// </summary>
		private bool commentMarkedInternal;
		public bool CommentMarkedInternal
		{
			get => commentMarkedInternal;
			set
			{
				if (commentMarkedInternal == value)
					return;

				commentMarkedInternal = value;
				OnPropertyChanged(nameof(CommentMarkedInternal));
			}
		}


		private ObservableCollection<PhotoFile> photos = new ObservableCollection<PhotoFile>();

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

		public AddNoteViewModel(FM.Service.WorkOrderMobile workOrder)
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
						new TextMultiLineFormEntry(this, nameof(Comment), "") {Label = Language.Translate("Note"), MinimumLines = 1},
						new global::Common.Controls.Form.BoolFormEntry(this, nameof(CommentMarkedInternal), null) { Label = Language.Translate("Note marked internal") },
						new PhotoFormEntry(page, this, nameof(Photos))
					}
				}
			};
		}

		protected override void Persist()
		{
			// The note travels in CompletionMessage, trimmed, or as null when nothing was typed.
			WorkOrder.CompletionMessage = Comment?.Trim();
			WorkOrder.CommentMarkedInternal = CommentMarkedInternal;
			// Each photo's edited image bytes become one MobilePhoto; the list replaces whatever
			// the work order held.
			WorkOrder.Photos = Photos.Select(x => new FM.Service.MobilePhoto()
			{
				Data = x.EditedImageBytes,
			}).ToList();

			var action = new FM.PreventiveMaintenance.Caching.WorkOrderAction(WorkOrder, FM.PreventiveMaintenance.Caching.WorkOrderMobileAction.AddCommentWithAttachments);

			global::Common.Caching.Synchronization.Outbox<FM.PreventiveMaintenance.Caching.WorkOrderAction>.Instance.AddAction(action);
			global::Common.Caching.Synchronization.Outbox<FM.PreventiveMaintenance.Caching.WorkOrderAction>.Instance.Fire();
		}

		/// <summary>
		/// Every field here is optional, so the form always passes, even with an empty note and no
		/// photos.
		/// </summary>
		protected override bool IsValid(List<string> missingFields)
		{
			return true;
		}
	}
}
