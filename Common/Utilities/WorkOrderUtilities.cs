using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FM.PreventiveMaintenance.Caching;
using FM.Service;

namespace Common.Utilities
{
    /// <summary>
    /// The texts shown for work order actions, statuses, priorities and deadline filters, and
    /// the way back from a shown text to its value.
    /// </summary>
    public static class WorkOrderUtilities
    {
        public static string GetDisplayName(this WorkOrderMobileAction action) => L.T(Words(action.ToString()));

        /// <summary>The action whose display name is the text; None when there is none.</summary>
        public static WorkOrderMobileAction DisplayNameToAction(string displayName)
        {
            return Enum.GetValues(typeof(WorkOrderMobileAction)).Cast<WorkOrderMobileAction>()
                .FirstOrDefault(a => a.GetDisplayName() == displayName);
        }

        /// <summary>Mobile actions whose server action has another name.</summary>
        static readonly Dictionary<WorkOrderMobileAction, WorkOrderActionEnum> serverActions = new Dictionary<WorkOrderMobileAction, WorkOrderActionEnum>
        {
            [WorkOrderMobileAction.StartWorkOrder] = WorkOrderActionEnum.StartWork,
            [WorkOrderMobileAction.StartHelpDesk] = WorkOrderActionEnum.Start,
            [WorkOrderMobileAction.RejectHelpDesk] = WorkOrderActionEnum.Reject,
            [WorkOrderMobileAction.AddCommentWithAttachments] = WorkOrderActionEnum.Comment,
            [WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToCustomer] = WorkOrderActionEnum.Comment,
            [WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToExternal] = WorkOrderActionEnum.Comment,
            [WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToReporter] = WorkOrderActionEnum.Comment,
            [WorkOrderMobileAction.RegisterPartialProgress] = WorkOrderActionEnum.SendToDispatcher
        };

        /// <summary>
        /// What a sent work order or ticket asks the server to do for the action: the server
        /// action of the same name (or the one listed above), else None.
        /// </summary>
        public static WorkOrderActionEnum MobileActionToAction(WorkOrderMobileAction action)
        {
            if (serverActions.TryGetValue(action, out var result))
                return result;
            return Enum.TryParse(action.ToString(), out result) ? result : WorkOrderActionEnum.None;
        }

        /// <summary>
        /// An external executor's actions: an order sent to them is accepted or declined; once
        /// accepted it is reported completed or handed back to the dispatcher, given to one of
        /// their employees, whose completion goes to their dispatcher, or the customer is sent a
        /// message; a completion sent to the dispatcher is accepted or rejected.
        /// </summary>
        public static List<WorkOrderMobileAction> GetExternalActions(WorkOrderMobile workOrder)
        {
            switch (workOrder.Status)
            {
                case WorkOrderStatusEnum.ORDERED:
                case WorkOrderStatusEnum.Assigned:
                case WorkOrderStatusEnum.ASSIGNED:
                    return new List<WorkOrderMobileAction> { WorkOrderMobileAction.ExternalApproveOrder, WorkOrderMobileAction.RejectResponse };
                case WorkOrderStatusEnum.Accepted:
                case WorkOrderStatusEnum.Started:
                case WorkOrderStatusEnum.InProgress:
                case WorkOrderStatusEnum.IN_PROGRESS:
                case WorkOrderStatusEnum.Standby:
                case WorkOrderStatusEnum.Paused:
                    return new List<WorkOrderMobileAction> { WorkOrderMobileAction.ItemIsCompletedExternal, WorkOrderMobileAction.SendToDispatcher, WorkOrderMobileAction.AssignToUser, WorkOrderMobileAction.RegisterPartialProgress, WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToCustomer };
                case WorkOrderStatusEnum.Done:
                    return new List<WorkOrderMobileAction> { WorkOrderMobileAction.EmployeeCompletionAcceptedByDispatcher, WorkOrderMobileAction.RejectCompletion };
                default:
                    return new List<WorkOrderMobileAction>();
            }
        }

        public static string StatusToString(WorkOrderStatusEnum status) => L.T(Words(status.ToString()));

        public static string PriorityToString(WorkOrderPriorityEnum priority)
        {
            var name = priority.ToString();
            return name.StartsWith("NUMBER", StringComparison.Ordinal) ? L.T("Priority") + " " + name.Substring("NUMBER".Length) : L.T(Words(name));
        }

        public static string DueFilterToString(WorkOrderDueFilterEnum filter)
        {
            switch (filter)
            {
                case WorkOrderDueFilterEnum.Thisweek:
                    return L.T("This week");
                case WorkOrderDueFilterEnum.DueTommorow:
                    return L.T("Due tomorrow");
                default:
                    return L.T(Words(filter.ToString()));
            }
        }

        /// <summary>The filter whose text is the given one; any other text (e.g. Cancel) is NoFilter.</summary>
        public static WorkOrderDueFilterEnum StringToDueFilter(string text)
        {
            return Enum.GetValues(typeof(WorkOrderDueFilterEnum)).Cast<WorkOrderDueFilterEnum>()
                .FirstOrDefault(f => DueFilterToString(f) == text);
        }

        /// <summary>"IN_PROGRESS" and "InProgress" both give "In progress".</summary>
        internal static string Words(string name)
        {
            var words = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                if (c == '_')
                {
                    words.Append(' ');
                    continue;
                }
                if (i > 0 && char.IsUpper(c) && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                    words.Append(' ');
                words.Append(words.Length == 0 ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            }
            return words.ToString();
        }
    }
}
