/*
 * Collects a note, an optional message to the reporter and photos, then queues the work order as a
 * RejectAndClose action. GetFormItems builds its entry list step by step: the note always comes
 * first. The reporter message follows only when the work order lists related help-desk master IDs,
 * and the photo entry is always last. Persist trims both texts, maps the photos to MobilePhoto
 * data and writes all of it onto WorkOrder. It then adds the action to the WorkOrderAction outbox
 * and fires it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Common.Caching.Synchronization;
using Common.Controls.Form;
using Common.Controls.Form.Entries;
using Common.Models;
using Common.Utilities;
using FM.Service;
using FM.PreventiveMaintenance.Caching;
using FMApp.PreventiveMaintenance.Views;
namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction
{
    public class RejectAndCloseViewModel : PMActionViewModel
    {
        public RejectAndCloseViewModel(WorkOrderMobile workOrder)
        {
            WorkOrder = workOrder;
        }

        private string comment;
        public string Comment
        {
            get => comment;
            set
            {
                if (string.Equals(comment, value, StringComparison.Ordinal))
                    return;
                comment = value;
                OnPropertyChanged(nameof(Comment));
            }
        }

        private string messageToReporter;
        public string MessageToReporter
        {
            get => messageToReporter;
            set
            {
                if (string.Equals(messageToReporter, value, StringComparison.Ordinal))
                    return;
                messageToReporter = value;
                OnPropertyChanged(nameof(MessageToReporter));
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
            var cells = new List<FormEntry>
            {
                new TextMultiLineFormEntry(this, nameof(Comment), "")
                {
                    Label = Language.Translate("Note"), MinimumLines = 1
                },
            };
            // Any() is true once RelatedHelpDeskMasterIDs has at least one element. With an empty
            // list the form shows two entries, Note and photos; with one or more IDs it shows
            // three.
            if (WorkOrder.RelatedHelpDeskMasterIDs.Any())
            {
                cells.Add(
                    new TextMultiLineFormEntry(this, nameof(MessageToReporter), "")
                    {
                        Label = Language.Translate("Message to reporter")
                    });
            }
            // The photo entry is added after the optional reporter message, so it stays at the
            // bottom in both layouts.
            cells.Add(
                new global::Common.Controls.Form.Entries.PhotoFormEntry(page, this, nameof(Photos)));
            return new List<FormSection>()
            {
                new FormSection
                {
                    Title = "",
                    Children = cells,
                }
            };
        }

        protected override void Persist()
        {
            WorkOrder.CompletionMessage = Comment?.Trim();
            // This runs even when the reporter field was hidden. MessageToReporter is then still
            // null unless set in code, so null is written to the work order.
            WorkOrder.MessageToReporter = MessageToReporter?.Trim();
            WorkOrder.Photos = Photos.Select(x => new MobilePhoto
            {
                Data = x.EditedImageBytes
            }).ToList();
            // RejectAndClose is the only case that differs from the sibling view models; the rest
            // of the outbox sequence is the same.
            var action = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.RejectAndClose);
            Outbox<WorkOrderAction>.Instance.AddAction(action);
            Outbox<WorkOrderAction>.Instance.Fire();
        }
		
        /// <summary>
        /// The form has no required fields: missingFields is never filled and the result is always
        /// true.
        /// </summary>
        protected override bool IsValid(List<string> missingFields) => true;
    }
}
