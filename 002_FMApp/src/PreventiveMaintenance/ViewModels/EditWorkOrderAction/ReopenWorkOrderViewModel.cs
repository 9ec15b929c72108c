/*
 * Reopens a work order, or handles a ticket when no work order is given, and the form and the
 * queued action both depend on which of the two is set. GetFormItems picks one of three layouts
 * from WorkOrder, HelpDesk and the work order's related help-desk IDs. Persist first trims the
 * texts through their own setters. If WorkOrder is set, it sends a Reopen WorkOrderAction carrying
 * photos, the reporter message and the note. Otherwise it writes the reporter message onto
 * HelpDesk and sends a RejectHelpDesk TicketAction. Each branch adds its action to the matching
 * outbox and then calls Fire.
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
    public class ReopenWorkOrderViewModel : PMActionViewModel
    {
        /// <summary>
        /// Both references are stored and either may be null. Persist and GetFormItems test
        /// WorkOrder first and use HelpDesk only when WorkOrder is null.
        /// </summary>
        public ReopenWorkOrderViewModel(WorkOrderMobile workOrder, TicketMobile helpDesk)
        {
            WorkOrder = workOrder;
            HelpDesk = helpDesk;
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

        protected override void Persist()
        {
            // Trimming goes through the property setters. If trimming changes a value, such as "
            // done" becoming "done", PropertyChanged is raised before the values are sent.
            MessageToReporter = MessageToReporter?.Trim();
            Comment = Comment?.Trim();
            // A non-null WorkOrder always takes this branch, even when HelpDesk is also set. In
            // that case the ticket itself is not updated here.
            if (WorkOrder != null)
            {
                WorkOrder.Photos = Photos.Select(x => new MobilePhoto {
                    Data = x.EditedImageBytes
                }).ToList();
                WorkOrder.MessageToReporter = MessageToReporter;
                // The internal note is stored as CompletionMessage. The same field holds the
                // "Note" text when the reporter field is not shown.
                WorkOrder.CompletionMessage = Comment;
                var action = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.Reopen);
                Outbox<WorkOrderAction>.Instance.AddAction(action);
                Outbox<WorkOrderAction>.Instance.Fire();
            }
            else
            {
                // This branch dereferences HelpDesk, so it needs HelpDesk to be set whenever
                // WorkOrder is null. Photos and Comment are not sent on this path.
                HelpDesk.MessageToReporter = MessageToReporter;
                var action = new TicketAction(HelpDesk, TicketMobileAction.RejectHelpDesk);
                Outbox<TicketAction>.Instance.AddAction(action);
                Outbox<TicketAction>.Instance.Fire();
            }
        }

        public override List<FormSection> GetFormItems(EditWorkOrderActionPage page)
        {
            List<FormEntry> cells;
            if (WorkOrder != null)
            {
                // For example, with WorkOrder set, HelpDesk null and an empty
                // RelatedHelpDeskMasterIDs, this test is false. The form then shows only Note and
                // photos.
                if (HelpDesk != null || WorkOrder.RelatedHelpDeskMasterIDs.Any())
                {
                    cells = new List<FormEntry>
                    {
                        new global::Common.Controls.Form.Entries.TextMultiLineFormEntry(this, nameof(MessageToReporter), "")
                        {
                            Label = Language.Translate("Message to reporter"), MinimumLines = 1
                        },
                        new global::Common.Controls.Form.Entries.TextMultiLineFormEntry(this, nameof(Comment), "")
                        {
                            Label = Language.Translate("Internal note"), MinimumLines = 1
                        },
                        new global::Common.Controls.Form.Entries.PhotoFormEntry(page, this, nameof(Photos)),
                    };
                }
                else
                {
                    // Work order with no help-desk link: a single note entry plus photos, with no
                    // reporter field.
                    cells = new List<FormEntry>
                    {
                        new global::Common.Controls.Form.Entries.TextMultiLineFormEntry(this, nameof(Comment), "")
                        {
                            Label = Language.Translate("Note"), MinimumLines = 1
                       },
                       new global::Common.Controls.Form.Entries.PhotoFormEntry(page, this, nameof(Photos)),
                    };
                }
            }
            else
            {
                // Ticket-only layout. Only the reporter message is offered, which matches the one
                // ticket field Persist writes.
                cells = new List<FormEntry>
                {
                    new global::Common.Controls.Form.Entries.TextMultiLineFormEntry(this, nameof(MessageToReporter), "")
                    {
                        Label = Language.Translate("Message to reporter"), MinimumLines = 1
                    },
                };
            }
            return new List<FormSection>
            {
                new FormSection
                {
                    // Title is not set on this section, unlike the sibling view models, which set
                    // it to an empty string.
                    Children = cells,
                }
            };
        }
		
        /// <summary>
        /// No field is required in any layout; every call returns true.
        /// </summary>
        protected override bool IsValid(List<string> missingFields) => true;
    }
}
