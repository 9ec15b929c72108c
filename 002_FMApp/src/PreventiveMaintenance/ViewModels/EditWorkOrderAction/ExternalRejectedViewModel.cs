/*
 * Collects a note and photos for a work order and queues a RejectResponse action carrying them.
 * GetFormItems returns one untitled section with a multi-line text entry bound to Comment and a
 * photo entry bound to Photos. The bindings use nameof, so renaming either property keeps its
 * entry attached. Persist copies both values onto the WorkOrder held by the base class. It then
 * adds a WorkOrderAction to the shared WorkOrderAction outbox and calls Fire on that same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Common.Caching.Synchronization;
using Common.Controls.Form;
using Common.Models;
using Common.Utilities;
using FM.Service;
using FM.PreventiveMaintenance.Caching;
using FMApp.PreventiveMaintenance.Views;
namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction
{
    public class ExternalRejectedViewModel : PMActionViewModel
    {
        public ExternalRejectedViewModel(WorkOrderMobile workOrder)
        {
            WorkOrder = workOrder;
        }

        private string comment;
        public string Comment
        {
            get => comment;
            set
            {
                // Ordinal comparison means only an exact character change raises PropertyChanged;
                // setting the same text again sends no notification.
                if (string.Equals(comment, value, StringComparison.Ordinal))
                    return;
                comment = value;
                OnPropertyChanged(nameof(Comment));
            }
        }

        private ObservableCollection<PhotoFile> photos = new ObservableCollection<PhotoFile>();
        public ObservableCollection<PhotoFile> Photos
        {
            get => photos;
            set
            {
                if (Equals(photos, value))
                    return;
                photos = value;
                OnPropertyChanged(nameof(Photos));
            }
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
                        new global::Common.Controls.Form.Entries.TextMultiLineFormEntry(this, nameof(Comment), "")
                        {
                            Label = Language.Translate("Note"), MinimumLines = 1
                        },
                        new global::Common.Controls.Form.Entries.PhotoFormEntry(page, this, nameof(Photos))
                    }
                }
            };
        }

        protected override void Persist()
        {
            // The null-conditional keeps a null note as null, while "  leaking valve " becomes
            // "leaking valve"; either result overwrites any earlier CompletionMessage.
            WorkOrder.CompletionMessage = Comment?.Trim();
            // Replaces the work order's photo list instead of appending to it, and only
            // EditedImageBytes is carried over. An empty Photos collection yields an empty list.
            WorkOrder.Photos = Photos.Select(x => new MobilePhoto
            {
                Data = x.EditedImageBytes
            }).ToList();
            var action = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.RejectResponse);
            Outbox<WorkOrderAction>.Instance.AddAction(action);
            Outbox<WorkOrderAction>.Instance.Fire();
        }
		
        /// <summary>
        /// Every input passes: nothing is added to missingFields, so an empty note with no photos
        /// still goes through Persist.
        /// </summary>
        protected override bool IsValid(List<string> missingFields) => true;
    }
}
