/*
 * Builds the form for a work order action that sends a message to the customer. The form holds one
 * required multi-line field. A blank message fails validation. A valid one is trimmed onto the
 * work order, and a save action is queued in the work order outbox and fired.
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
    public class SendMessageToCustomerViewModel : PMActionViewModel
    {
        private string _messageToCustomer;
        public string MessageToCustomer
        {
            get { return _messageToCustomer; }
            set
            {
                // An unchanged value returns early, so bound entries get no notification.
                if (string.Equals(_messageToCustomer, value))
                    return;

                _messageToCustomer = value;

                OnPropertyChanged(nameof(MessageToCustomer));
            }
        }

        public SendMessageToCustomerViewModel(WorkOrderMobile workOrder)
        {
            this.WorkOrder = workOrder;
        }

        /// <summary>
        /// Returns one untitled section with a multi-line entry, at least three lines tall, bound
        /// by name to MessageToCustomer.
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
                        new TextMultiLineFormEntry(this, nameof(MessageToCustomer), "")
                        {
                            Label = Language.Translate("Message to customer"),
                            MinimumLines = 3,
                            IsRequired = true
                        }
                    }
                }
            };
        }

        protected override void Persist()
        {
            // Surrounding whitespace is removed before storing; a null message stays null.
            WorkOrder.MessageToCustomer = MessageToCustomer?.Trim();

            var workOrderAction = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToCustomer);
            // The action is queued before Fire so that the triggered send includes it.
            global::Common.Caching.Synchronization.Outbox<WorkOrderAction>.Instance.AddAction(workOrderAction);
            global::Common.Caching.Synchronization.Outbox<WorkOrderAction>.Instance.Fire();
        }

        protected override bool IsValid(List<string> missingFields)
        {
            // A message that is empty or only whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(MessageToCustomer))
            {
                // On iOS the missing field is reported through the list. Elsewhere the property is
                // re-announced instead, and false is returned either way.
                if (Device.RuntimePlatform == Device.iOS)
                    missingFields.Add(Language.Translate("Message"));
                else
                    OnPropertyChanged(nameof(MessageToCustomer));

                return false;
            }

            return true;
        }
    }
}
