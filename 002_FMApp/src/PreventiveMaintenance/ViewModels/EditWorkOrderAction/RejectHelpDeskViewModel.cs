/*
 * Records a rejection of a help-desk ticket, with one message for the reporter and one internal
 * reason, and queues it as a ticket action. Unlike the work-order variants it works on the
 * TicketMobile passed to the constructor, not on WorkOrder, and it has no photos. GetFormItems
 * binds two multi-line entries to MessageRejectionText and InternalRejectionText. Persist copies
 * both onto the ticket and adds a RejectHelpDesk TicketAction to the TicketAction outbox. It then
 * calls Fire on that outbox.
 */
using System;
using System.Collections.Generic;
using Common.Caching.Synchronization;
using Common.Controls.Form;
using Common.Utilities;
using FM.Service;
using FM.PreventiveMaintenance.Caching;
using FMApp.PreventiveMaintenance.Views;
namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction
{
    public class RejectHelpDeskViewModel : PMActionViewModel
    {
        /// <summary>
        /// Holds the ticket this view model edits. Persist writes into this same instance before
        /// wrapping it in the action.
        /// </summary>
        private TicketMobile helpDesk;
        public RejectHelpDeskViewModel(TicketMobile helpDesk)
        {
            this.helpDesk = helpDesk;
        }

        private string messageRejectionText;
        public string MessageRejectionText
        {
            get => messageRejectionText;
            set
            {
                if (string.Equals(messageRejectionText, value, StringComparison.Ordinal))
                    return;
                messageRejectionText = value;
                OnPropertyChanged(nameof(MessageRejectionText));
            }
        }

        private string internalRejectionText;
        public string InternalRejectionText
        {
            get => internalRejectionText;
            set
            {
                if (string.Equals(internalRejectionText, value, StringComparison.Ordinal))
                    return;
                internalRejectionText = value;
                OnPropertyChanged(nameof(InternalRejectionText));
            }
        }

        public override List<FormSection> GetFormItems(EditWorkOrderActionPage page)
        {
            return new List<FormSection>
            {
                new FormSection
                {
                    // The section title is an empty string; both entries sit in that single
                    // section in the order shown.
                    Title = "",
                    Children = new List<FormEntry>
                    {
                        new global::Common.Controls.Form.Entries.TextMultiLineFormEntry(
                            this,
                            nameof(MessageRejectionText),
                            ""
                            )
                        {
                            Label = Language.Translate("Rejection message"), MinimumLines = 1
                        },
                        new global::Common.Controls.Form.Entries.TextMultiLineFormEntry(
                            this,
                            nameof(InternalRejectionText),
                            ""
                        )
                        {
                            Label = Language.Translate("Reason (internal)"), MinimumLines = 1
                        },
                    }
                }
            };
        }

        protected override void Persist()
        {
            // Neither text is trimmed here, so whitespace typed by the user reaches the ticket
            // unchanged, and null stays null.
            helpDesk.MessageToReporter = MessageRejectionText;
            helpDesk.InternalRejectionText = InternalRejectionText;
            // RejectHelpDesk selects the ticket rejection; the action goes to the TicketAction
            // outbox, separate from the WorkOrderAction one.
            var action = new TicketAction(helpDesk, TicketMobileAction.RejectHelpDesk);
            Outbox<TicketAction>.Instance.AddAction(action);
            Outbox<TicketAction>.Instance.Fire();
        }
		
        /// <summary>
        /// Both texts are optional: the method returns true without adding anything to
        /// missingFields.
        /// </summary>
        protected override bool IsValid(List<string> missingFields) => true;
    }
}
