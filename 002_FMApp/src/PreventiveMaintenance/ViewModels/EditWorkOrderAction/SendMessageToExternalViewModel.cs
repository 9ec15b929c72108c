/*
 * Collects a required message to an external party for a work order. When Persist runs, it writes
 * the trimmed message onto the work order. It then queues a preventive maintenance save action of
 * the external-message kind in the work order outbox and fires it.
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
    public class SendMessageToExternalViewModel : PMActionViewModel
    {
        private string _messageToExternal;
        public string MessageToExternal
        {
            get { return _messageToExternal; }
            set
            {
                // Setting the same text again does nothing and raises no notification.
                if (string.Equals(_messageToExternal, value))
                    return;

                _messageToExternal = value;

                OnPropertyChanged(nameof(MessageToExternal));
            }
        }

        public SendMessageToExternalViewModel(WorkOrderMobile workOrder)
        {
            this.WorkOrder = workOrder;
        }

        /// <summary>
        /// The form is a single untitled section. It holds one required entry of at least three
        /// lines, bound to MessageToExternal by property name.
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
                        new TextMultiLineFormEntry(this, nameof(MessageToExternal), "")
                        {
                            Label = Language.Translate("Message to external"),
                            MinimumLines = 3,
                            IsRequired = true
                        }
                    }
                }
            };
        }

        protected override void Persist()
        {
            // Trimming happens only on the copy written to the work order; the view model property
            // keeps the raw text.
            WorkOrder.MessageToExternal = MessageToExternal?.Trim();

            var workOrderAction = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToExternal);
            // Adding before firing ensures this action is part of the outbox run that Fire starts.
            global::Common.Caching.Synchronization.Outbox<WorkOrderAction>.Instance.AddAction(workOrderAction);
            global::Common.Caching.Synchronization.Outbox<WorkOrderAction>.Instance.Fire();
        }

        protected override bool IsValid(List<string> missingFields)
        {
            // Whitespace-only text fails just like empty or null text.
            if (string.IsNullOrWhiteSpace(MessageToExternal))
            {
                // iOS gets the translated "Message" label in missingFields. Other platforms get a
                // change notification for the field instead.
                if (Device.RuntimePlatform == Device.iOS)
                    missingFields.Add(Language.Translate("Message"));
                else
                    OnPropertyChanged(nameof(MessageToExternal));

                return false;
            }

            return true;
        }
    }
}
