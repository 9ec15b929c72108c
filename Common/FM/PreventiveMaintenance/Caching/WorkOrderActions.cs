using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Utilities;
using FM.Common.Caching;
using FM.Service;
using Newtonsoft.Json;

namespace FM.PreventiveMaintenance.Caching
{
    /// <summary>What a queued work-order action carries: the order as it was when queued, and the action (or a time registration).</summary>
    public class WorkOrderActionWrapper
    {
        public WorkOrderMobile WorkOrderMobile { get; set; }
        public WorkOrderMobileAction Action { get; set; }
        public TimeConsumptionMobile TimeConsumption { get; set; }
    }

    /// <summary>What a queued ticket action carries.</summary>
    public class TicketActionWrapper
    {
        public TicketMobile TicketMobile { get; set; }
        public TicketMobileAction Action { get; set; }
    }

    /// <summary>
    /// A work order saved with an action (or time registered on it), waiting to reach the server.
    /// The order's own Action says what the server is asked to do: the mobile action of the same
    /// name, or the one the form set.
    /// </summary>
    public class WorkOrderAction : Serializable<WorkOrderActionWrapper>
    {
        /// <summary>Mobile actions whose server action has another name.</summary>
        static readonly Dictionary<WorkOrderMobileAction, WorkOrderActionEnum> serverActions = new Dictionary<WorkOrderMobileAction, WorkOrderActionEnum>
        {
            [WorkOrderMobileAction.StartWorkOrder] = WorkOrderActionEnum.StartWork,
            [WorkOrderMobileAction.StartHelpDesk] = WorkOrderActionEnum.Start,
            [WorkOrderMobileAction.AddCommentWithAttachments] = WorkOrderActionEnum.Comment,
            [WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToCustomer] = WorkOrderActionEnum.Comment,
            [WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToExternal] = WorkOrderActionEnum.Comment,
            [WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToReporter] = WorkOrderActionEnum.Comment,
            [WorkOrderMobileAction.RegisterPartialProgress] = WorkOrderActionEnum.SendToDispatcher
        };

        [JsonConstructor]
        WorkOrderAction()
        {
        }

        public WorkOrderAction(WorkOrderMobile workOrder, WorkOrderMobileAction action)
        {
            var copy = Serializer.Copy(workOrder);
            if (action != WorkOrderMobileAction.None && (serverActions.TryGetValue(action, out var serverAction) || Enum.TryParse(action.ToString(), out serverAction)))
                copy.Action = serverAction;
            else if (copy.Action == WorkOrderActionEnum.None)
                copy.Action = copy.MasterID == 0 ? WorkOrderActionEnum.Create : WorkOrderActionEnum.SAVE;
            Data = new WorkOrderActionWrapper { WorkOrderMobile = copy, Action = action };
        }

        /// <summary>Registers time on the order; it does not change the order's status.</summary>
        public WorkOrderAction(WorkOrderMobile workOrder, TimeConsumptionMobile timeConsumption)
        {
            var copy = Serializer.Copy(workOrder);
            copy.Action = WorkOrderActionEnum.None;
            Data = new WorkOrderActionWrapper { WorkOrderMobile = copy, TimeConsumption = Serializer.Copy(timeConsumption) };
        }

        public override int MasterID => Data.WorkOrderMobile.MasterID;

        public override string Description => Data.TimeConsumption != null
            ? $"{Data.WorkOrderMobile.Name}: {L.T("Time registration")}"
            : $"{Data.WorkOrderMobile.Name}: {Data.Action.GetDisplayName()}";

        public override async Task SendAsync()
        {
            if (Data.TimeConsumption != null)
                await WS.S.AddTimeConsumptionAsync(Data.TimeConsumption);
            else
                await WS.S.SaveWorkOrderAsync(Data.WorkOrderMobile);
            WorkOrderCachesAfterSend.Refresh();
        }
    }

    /// <summary>A ticket saved or rejected on the device, waiting to reach the server.</summary>
    public class TicketAction : Serializable<TicketActionWrapper>
    {
        [JsonConstructor]
        TicketAction()
        {
        }

        public TicketAction(TicketMobile ticket, TicketMobileAction action)
        {
            Data = new TicketActionWrapper { TicketMobile = Serializer.Copy(ticket), Action = action };
        }

        public override int MasterID => Data.TicketMobile.MasterID;

        public override string Description => $"{Data.TicketMobile.Description}: {L.T(Data.Action.ToString())}";

        public override async Task SendAsync()
        {
            await WS.S.SaveTicketAsync(Data.TicketMobile, Data.Action);
            WorkOrderCachesAfterSend.Refresh();
        }
    }

    /// <summary>A helpdesk case registered on the device, waiting to reach the server (where it becomes a ticket).</summary>
    public class HelpDeskAction : Serializable<HelpDeskMobile>
    {
        [JsonConstructor]
        HelpDeskAction()
        {
        }

        public HelpDeskAction(HelpDeskMobile helpDesk, HelpDeskMobileAction action)
        {
            Data = Serializer.Copy(helpDesk);
            Action = action;
        }

        public HelpDeskMobileAction Action { get; set; }

        /// <summary>A new case has no id yet.</summary>
        public override int MasterID => 0;

        public override string Description => Data.Description;

        public override async Task SendAsync()
        {
            await WS.S.SaveHelpDeskAsync(Data, Action);
            WorkOrderCachesAfterSend.Refresh();
        }
    }

    static class WorkOrderCachesAfterSend
    {
        /// <summary>
        /// After a sent action: the folder counts are read again (in the background, so the outbox
        /// never waits on a screen's update), and lists and reports count as stale.
        /// </summary>
        public static void Refresh()
        {
            var user = UserCache.Instance;
            if (user == null)
                return;
            user.WorkOrderListCache.MarkStale();
            user.PMReportCache.MarkStale();
            user.WorkOrderFolderCache.Update(false, true);
        }
    }
}
