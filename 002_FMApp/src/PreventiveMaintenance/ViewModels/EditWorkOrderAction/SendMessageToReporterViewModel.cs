/*
 * Collects a required message to the reporter and sends it through one of two paths. When a work
 * order is present, the message goes onto it and a work order save action is queued. Without a
 * work order, it goes onto the help desk ticket and a ticket Save action is queued. In both cases
 * the matching outbox is fired right after queuing.
 */
using System.Collections.Generic;
using Common.Controls.Form;
using Common.Controls.Form.Entries;
using Common.Utilities;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.PreventiveMaintenance.Views;
using Xamarin.Forms;

namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction
{
    public class SendMessageToReporterViewModel : PMActionViewModel
    {
        private string _messageToReporter;
        public string MessageToReporter
        {
            get { return _messageToReporter; }
            set
            {
                // Equal text short-circuits, so no notification is raised for an unchanged
                // message.
                if (string.Equals(_messageToReporter, value))
                    return;

                _messageToReporter = value;

                OnPropertyChanged(nameof(MessageToReporter));
            }
        }

        /// <summary>
        /// Either argument may be null, but Persist needs HelpDesk whenever WorkOrder is null.
        /// </summary>
        public SendMessageToReporterViewModel(WorkOrderMobile workOrder, TicketMobile helpDesk)
        {
            this.WorkOrder = workOrder;
            this.HelpDesk = helpDesk;
        }

        /// <summary>
        /// One untitled section holds a required entry of at least three lines, bound by name to
        /// MessageToReporter.
        /// </summary>
        public override List<FormSection> GetFormItems(EditWorkOrderActionPage page)
        {
            return new List<FormSection>
            {
                new FormSection
                {
                    Title = "",
                    Children = new List<FormEntry>
                    {
                        new TextMultiLineFormEntry(this, nameof(MessageToReporter), "")
                        {
                            Label = Language.Translate("Message to reporter"),
                            MinimumLines = 3,
                            IsRequired = true
                        }
                    }
                }
            };
        }

        protected override void Persist()
        {
            // Unlike the sibling actions, the trimmed text is written back to the property.
            // Trimming that changes the text therefore also notifies the bound entry.
            MessageToReporter = MessageToReporter?.Trim();

            // The work order takes priority: a help desk ticket passed alongside a work order is
            // left untouched.
            if (WorkOrder != null)
            {
                WorkOrder.MessageToReporter = MessageToReporter;

                var workOrderAction = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToReporter);
                global::Common.Caching.Synchronization.Outbox<WorkOrderAction>.Instance.AddAction(workOrderAction);
                global::Common.Caching.Synchronization.Outbox<WorkOrderAction>.Instance.Fire();
            }
            else
            {
                // This branch dereferences HelpDesk, so a null work order with a null ticket
                // throws here.
                HelpDesk.MessageToReporter = MessageToReporter;
                var ticketAction = new TicketAction(HelpDesk, TicketMobileAction.Save);
                // The ticket path uses its own outbox typed on TicketAction, separate from the
                // work order outbox.
                global::Common.Caching.Synchronization.Outbox<TicketAction>.Instance.AddAction(ticketAction);
                global::Common.Caching.Synchronization.Outbox<TicketAction>.Instance.Fire();
            }
        }

        protected override bool IsValid(List<string> missingFields)
        {
            // Empty, null or whitespace-only text is rejected.
            if (string.IsNullOrWhiteSpace(MessageToReporter))
            {
                // iOS collects the translated "Message" name; other platforms re-raise the
                // property change. Either way the result is false.
                if (Device.RuntimePlatform == Device.iOS)
                    missingFields.Add(Language.Translate("Message"));
                else
                    OnPropertyChanged(nameof(MessageToReporter));

                return false;
            }

            return true;
        }
    }
}
