using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Common.Caching.Synchronization;
using Common.Droid.Utils;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.PreventiveMaintenance.Views;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace FM.Tests
{
    /// <summary>Further work-order and ticket jobs, on the same setup.</summary>
    public partial class WorkOrderPagesTests
    {
        string OpenAction(string row, string title, string action)
        {
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, row);
            var shown = OpenReport(row, title);
            return screen.Execute("tap " + N(shown, action));
        }

        // Job W20: Order on a started work order needs no form; the server then holds it ordered.
        [Fact]
        public void OrderFromTheReportOrdersTheWorkOrder()
        {
            var shown = OpenAction("Replace light tubes", "Work order WO-1002", "Order");

            Assert.Contains("The work order has been ordered.", shown);
            screen.Execute("answer OK");
            WaitFor(() => server.State.WorkOrders.First(w => w.MasterID == 1002).Status == WorkOrderStatusEnum.ORDERED, "The order did not reach the server");
        }

        // Job W21: Cancel on a done work order needs no form; the server then holds it cancelled.
        [Fact]
        public void CancelFromTheReportCancelsTheOrder()
        {
            server.State.WorkOrders.First(w => w.MasterID == 1002).Status = WorkOrderStatusEnum.Done;
            var shown = OpenAction("Replace light tubes", "Work order WO-1002", "Cancel");

            Assert.Contains("The order has been cancelled.", shown);
            screen.Execute("answer OK");
            WaitFor(() => server.State.WorkOrders.First(w => w.MasterID == 1002).Status == WorkOrderStatusEnum.Cancelled, "The cancel did not reach the server");
        }

        // Job H10: a message to the reporter of a ticket is sent with the ticket and reaches its history.
        [Fact]
        public void MessageToTheReporterReachesTheTicket()
        {
            var shown = Show(new EditWorkOrderActionPage(WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToReporter, null, WS.S.GetTicketAsync(1101).Result));
            screen.Execute("type " + N(shown, "editor") + " We are on our way");
            screen.Execute("tool 1");

            WaitFor(() => Logged(1101, "We are on our way"), "The message did not reach the server");
        }

        // Job H11: reopening a ticket keeps only the message to the reporter and sends the ticket's rejection.
        [Fact]
        public void ReopenTicketSendsTheMessageAsARejection()
        {
            var shown = Show(new EditWorkOrderActionPage(WorkOrderMobileAction.Reopen, null, WS.S.GetTicketAsync(1102).Result));
            Assert.Contains("Message to reporter", shown);
            screen.Execute("type " + N(shown, "editor") + " Opened again");
            screen.Execute("tool 1");

            WaitFor(() => Logged(1102, "Opened again"), "The message did not reach the server");
            Assert.Equal(HelpDeskStatusEnum.Rejected, server.State.Tickets.First(t => t.MasterID == 1102).HDStatus);
        }

        // Jobs W25-W31, W33-W35, W36 (reject, completed, to dispatcher): each action form sends its text with its
        // action, and the server moves the work order on (messages leave its status as it was).
        [Theory]
        [InlineData(WorkOrderMobileAction.RegisterPartialProgress, 1002, WorkOrderStatusEnum.Done)]
        [InlineData(WorkOrderMobileAction.EmployeeCompletionAcceptedByDispatcher, 1003, WorkOrderStatusEnum.Completed)]
        [InlineData(WorkOrderMobileAction.RejectCompletion, 1003, WorkOrderStatusEnum.Started)]
        [InlineData(WorkOrderMobileAction.Approve, 1003, WorkOrderStatusEnum.Approved)]
        [InlineData(WorkOrderMobileAction.Reject, 1003, WorkOrderStatusEnum.Started)]
        [InlineData(WorkOrderMobileAction.RejectAndClose, 1001, WorkOrderStatusEnum.Cancelled)]
        [InlineData(WorkOrderMobileAction.Reopen, 1004, WorkOrderStatusEnum.Registered)]
        [InlineData(WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToCustomer, 1001, WorkOrderStatusEnum.Registered)]
        [InlineData(WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToExternal, 1005, WorkOrderStatusEnum.ORDERED)]
        [InlineData(WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToReporter, 1001, WorkOrderStatusEnum.Registered)]
        [InlineData(WorkOrderMobileAction.RejectResponse, 1005, WorkOrderStatusEnum.Registered)]
        [InlineData(WorkOrderMobileAction.ItemIsCompletedExternal, 1005, WorkOrderStatusEnum.Done)]
        [InlineData(WorkOrderMobileAction.SendToDispatcher, 1005, WorkOrderStatusEnum.Done)]
        public void ActionFormSendsItsTextAndMovesTheWorkOrder(WorkOrderMobileAction action, int masterID, WorkOrderStatusEnum status)
        {
            var shown = Show(new EditWorkOrderActionPage(action, WS.S.GetWorkOrderAsync(masterID).Result));
            screen.Execute("type " + N(shown, "editor") + " Form text");
            screen.Execute("tool 1");

            WaitFor(() => Logged(masterID, "Form text"), "The text did not reach the server");
            Assert.Equal(status, server.State.WorkOrders.First(w => w.MasterID == masterID).Status);
        }

        // Job W33: a message to the customer is required; an empty one is not sent.
        [Fact]
        public void EmptyMessageIsNotSent()
        {
            var workOrder = WS.S.GetWorkOrderAsync(1001).Result;
            screen.Execute("offline");
            Show(new EditWorkOrderActionPage(WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToCustomer, workOrder));
            screen.Execute("tool 1");

            Assert.Equal(0, Outbox<WorkOrderAction>.Instance.GetAllActionsCount());
        }

        // Jobs W24, W23's rule: with time registration required, "Time spent" is named until entered; then the order is closed with the time.
        [Fact]
        public void CompleteAndCloseNeedsTheTimeSpentWhenRequired()
        {
            UserCache.Instance.Settings.TimeRegistrationRequired = true;
            var shown = Show(new EditWorkOrderActionPage(WorkOrderMobileAction.CompleteAndClose, WS.S.GetWorkOrderAsync(1002).Result));
            shown = screen.Execute("tool 1");
            Assert.Contains("Time spent", shown.Substring(shown.IndexOf("** alert: Missing fields **")));
            screen.Execute("answer OK");

            screen.Execute("type " + N(shown, "entry (Time spent") + " 45");
            screen.Execute("tool 1");
            WaitFor(() => server.State.WorkOrders.First(w => w.MasterID == 1002).Status == WorkOrderStatusEnum.Completed, "The close did not reach the server");
            Assert.Contains(server.State.TimeConsumptions.ToList(), t => t.WorkOrderMasterID == 1002 && t.Amount == 45);
        }

        // Job W36 (approve): an external approval needs an execution date; with one the order is accepted for that date.
        [Fact]
        public void ExternalApprovalNeedsAnExecutionDate()
        {
            var shown = Show(new EditWorkOrderActionPage(WorkOrderMobileAction.ExternalApproveOrder, WS.S.GetWorkOrderAsync(1005).Result));
            Assert.Contains("Execution date", screen.Execute("tool 1").Split("** alert: Missing fields **")[1]);
            screen.Execute("answer OK");

            var date = DateTime.Today.AddDays(5);
            screen.Execute("pick " + Regex.Match(shown, @"(\d+)\. date ").Groups[1].Value + " " + date.ToString("yyyy-MM-dd"));
            screen.Execute("tool 1");
            WaitFor(() => server.State.WorkOrders.First(w => w.MasterID == 1005).Status == WorkOrderStatusEnum.Accepted, "The approval did not reach the server");
            Assert.Equal(date, server.State.WorkOrders.First(w => w.MasterID == 1005).ExecutionDate.Date);
        }

        // Job W37: a completion form of a work order made from a ticket offers "Send ticket", which registers a
        // case on the ticket's building.
        [Fact]
        public void CompletionFormSendsATicketFromItsFooter()
        {
            server.State.WorkOrders.First(w => w.MasterID == 1002).RelatedHelpDeskMasterIDs = new System.Collections.Generic.List<int> { 1101 };
            var shown = Show(new EditWorkOrderActionPage(WorkOrderMobileAction.RegisterPartialProgress, WS.S.GetWorkOrderAsync(1002).Result));
            shown = screen.Execute("tap " + N(shown, "[Send ticket]"));
            shown = screen.Execute("tap " + N(shown, "Topic"));
            shown = screen.Execute("answer Water and drains");
            screen.Execute("type " + N(shown, "editor") + " Drain blocked again");
            screen.Execute("tool 1");

            WaitFor(() => server.State.Tickets.ToList().Any(t => t.Description == "Drain blocked again" && t.RelatedBuildingMasterID == 1), "The ticket did not reach the server");
        }

        // Job W38 (download): the report's Download asks for the internal or external report and shows the downloaded file.
        [Fact]
        public void DownloadShowsTheChosenReport()
        {
            var shown = OpenAction("Leaking tap", "Work order WO-1001", "Download");
            Assert.Contains("For external", shown);
            screen.Execute("answer For internal");

            WaitFor(() => screen.Execute("show").Contains("report-WorkOrder-1001-internal.pdf"), "The internal report was not shown");
        }

        // Job W38 (report links): the work order's asset line opens the asset's report, whose placement line opens the map at the asset.
        [Fact]
        public void ReportLinksLeadToTheAssetAndItsPlaceOnTheMap()
        {
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, "Repair pump");
            var shown = Report("Repair pump", "Work order WO-1005");
            screen.Execute("tap " + N(shown, "\"Pump P-01\""));
            WaitFor(() => (shown = screen.Execute("show")).Contains("== Pump P-01 ==") && shown.Contains("Placement"), "The asset's report did not open");

            screen.Execute("tap " + N(shown, "Main Office"));
            WaitFor(() => (shown = screen.Execute("show")).Contains("selected point"), "The map did not open at the asset");
        }

        // Job W38 (attachments): a photo of a report entry opens the gallery, and Close returns to the report.
        [Fact]
        public void ReportPhotoOpensTheGallery()
        {
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, "Replace light tubes");
            var shown = screen.Execute("tap " + N(Report("Replace light tubes", "Work order WO-1002"), "photo-1002"));
            Assert.Contains("\"1 / 1\"", shown);

            Assert.Contains("== Work order WO-1002 ==", screen.Execute("tap " + N(shown, "[Close]")));
        }

        // Job H9 (edit): Edit help desk opens the ticket's form with its topic, and the changed description reaches the server.
        [Fact]
        public void EditFromTheReportChangesTheTicket()
        {
            Folder(519, "New tickets", CalbedexFmObjectTypeEnum.Ticket, "Water and drains");
            var shown = screen.Execute("tap " + N(OpenReport("Water and drains", "Ticket HD-1101"), "Edit help desk"));
            Assert.Matches(@"""Topic \*""\n\s*\d+\. ""Water and drains""", shown);
            screen.Execute("type " + N(shown, "editor") + " Water on the floor by the back door.");
            screen.Execute("tool 1");

            WaitFor(() => server.State.Tickets.First(t => t.MasterID == 1101).Description == "Water on the floor by the back door.", "The edit did not reach the server");
        }

        // Job H9: Finish on a stopped ticket needs no form and finishes the ticket on the server.
        [Fact]
        public void FinishFromTheReportFinishesTheTicket()
        {
            Folder(7, "Tickets in progress", CalbedexFmObjectTypeEnum.Ticket, "Indoor climate");
            var shown = screen.Execute("tap " + N(OpenReport("Indoor climate", "Ticket HD-1102"), "Finish"));

            Assert.Contains("Action executed", shown);
            screen.Execute("answer OK");
            WaitFor(() => server.State.Tickets.First(t => t.MasterID == 1102).HDStatus == HelpDeskStatusEnum.Finished, "The ticket was not finished");
        }

        /// <summary>Fills the fields a new work order needs: section (whose one user becomes responsible), deadline, duration.</summary>
        void Allocate()
        {
            var shown = screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"(\d+)\. row\n\s*\d+\. ""Section""").Groups[1].Value);
            shown = screen.Execute("tap " + N(shown, "Operations"));
            screen.Execute("pick " + N(shown, "date ") + " " + DateTime.Today.AddDays(7).ToString("yyyy-MM-dd"));
            // The form may still change while the section's users arrive, so the duration is typed until it shows.
            for (var i = 0; i < 5 && !screen.Execute("show").Contains("entry (Duration): \"2\""); i++)
                screen.Execute("type " + N(screen.Execute("show"), "entry (Duration)") + " 2");
        }

        // Job W13: the status of a new work order is picked from the action sheet and shown in its section.
        [Fact]
        public void StatusOfANewWorkOrderIsPicked()
        {
            var shown = Show(new EditWorkOrderPage(new WorkOrderMobile()));
            shown = screen.Execute("tap " + N(shown, "Status"));
            Assert.Contains("** choose: Status **", shown);
            shown = screen.Execute("answer Planned");
            Assert.Matches(@"\. ""Status""\n\s*\d+\. ""Planned""", shown);
            screen.Execute("type " + N(shown, "Work order title") + " Service boiler");
            Allocate();
            shown = screen.Execute("tool 1");

            WaitFor(() => server.State.WorkOrders.Any(w => w.Name == "Service boiler" && w.Status == WorkOrderStatusEnum.PLANNED), "The planned work order did not reach the server");
        }

        // Job H7: StartHelpDesk turns the ticket into a new work order, which the server links to the ticket.
        [Fact]
        public void TicketBecomesAWorkOrder()
        {
            var shown = Show(new EditWorkOrderPage(WS.S.GetTicketAsync(1101).Result));
            Allocate();
            shown = screen.Execute("tool 1");

            WaitFor(() => server.State.WorkOrders.Any(w => w.RelatedHelpDeskMasterIDs?.Contains(1101) == true), "No work order for the ticket reached the server");
        }

        // Job W14: saving a new work order with an external executor asks whether to order it; Order sends it ordered.
        [Fact]
        public void SavingWithAnExecutorOrdersItAtOnce()
        {
            var shown = Show(new EditWorkOrderPage(new WorkOrderMobile()));
            screen.Execute("type " + N(shown, "Work order title") + " Clear drain");
            Allocate();
            shown = screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"(\d+)\. row\n\s*\d+\. ""External responsible").Groups[1].Value);
            shown = screen.Execute("tap " + N(shown, "Nordic Pipes"));
            shown = screen.Execute("tool 1");
            Assert.Contains("Should order work order?", shown);
            shown = screen.Execute("answer Order");

            WaitFor(() => server.State.WorkOrders.Any(w => w.Name == "Clear drain" && w.Status == WorkOrderStatusEnum.ORDERED), "The ordered work order did not reach the server");
        }

        // Job W11: an expected cost with its account and project is saved with the new work order.
        [Fact]
        public void EconomyIsSavedWithTheWorkOrder()
        {
            var shown = Show(new EditWorkOrderPage(new WorkOrderMobile()));
            screen.Execute("type " + N(shown, "Work order title") + " New gutters");
            Allocate();
            screen.Execute("type " + N(screen.Execute("show"), "entry (Expected cost)") + " 500");
            shown = screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"(\d+)\. row\n\s*\d+\. ""Account").Groups[1].Value);
            screen.Execute("tap " + N(shown, "Maintenance"));
            shown = screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"(\d+)\. row\n\s*\d+\. ""Project""").Groups[1].Value);
            shown = screen.Execute("tap " + N(shown, "Roof renovation"));
            Assert.Contains("Maintenance", shown);
            Assert.Contains("Roof renovation", shown);
            shown = screen.Execute("tool 1");

            WaitFor(() => server.State.WorkOrders.Any(w => w.Name == "New gutters" && w.ExpectedCost == 500 && w.AssignedAccountMasterID == 401 && w.AssignedProjectMasterID == 501), "The economy did not reach the server");
        }

        // Job W9: a building chosen for the placement is shown and saved with the new work order.
        [Fact]
        public void BuildingPlacementIsSaved()
        {
            var shown = Show(new EditWorkOrderPage(new WorkOrderMobile()));
            screen.Execute("type " + N(shown, "Work order title") + " Fix door");
            Allocate();
            shown = screen.Execute("tap " + N(screen.Execute("show"), "Place on building"));
            shown = screen.Execute("tap " + N(screen.Execute("tool 1"), "Main Office"));
            Assert.Matches(@"\. ""Building""\n\s*\d+\. ""Main Office""", shown);
            screen.Execute("tool 1");

            WaitFor(() => server.State.WorkOrders.Any(w => w.Name == "Fix door" && w.RelatedBuildingMasterID == 1), "The placement did not reach the server");
        }

        // Job W10: with a section, an external executor and a building, the Contact picker lists the team members, the building's contact persons and the reporters.
        [Fact]
        public void ContactPickerListsTeamMembersContactPersonsAndReporters()
        {
            Show(new EditWorkOrderPage(new WorkOrderMobile()));
            Allocate();
            var shown = screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"(\d+)\. row\n\s*\d+\. ""External responsible").Groups[1].Value);
            screen.Execute("tap " + N(shown, "Nordic Pipes"));
            screen.Execute("tap " + N(screen.Execute("show"), "Place on building"));
            screen.Execute("tap " + N(screen.Execute("tool 1"), "Main Office"));

            shown = screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"(\d+)\. row\n\s*\d+\. ""Contact").Groups[1].Value);
            Assert.Contains("row Anna Berg", shown);
            Assert.Contains("row Dorte Krog | Main Office", screen.Execute("pick " + N(shown, "picker") + " Contact persons"));
            // A new work order has no reporters yet.
            Assert.DoesNotContain(" row ", screen.Execute("pick " + N(shown, "picker") + " Reporters"));
        }

        // Job W15: a new work order saved as corrected opens the close form; sending it closes the order.
        [Fact]
        public void CorrectedNewWorkOrderIsClosedAtOnce()
        {
            var shown = Show(new EditWorkOrderPage(new WorkOrderMobile { Status = WorkOrderStatusEnum.WorkMalfunctionCorrected }));
            screen.Execute("type " + N(shown, "Work order title") + " Fixed light");
            Allocate();
            shown = screen.Execute("tool 1");
            Assert.Contains("== Create work order and close as placed ==", shown);
            screen.Execute("type " + N(shown, "editor") + " Replaced the bulb");
            screen.Execute("tool 1");

            WaitFor(() => server.State.WorkOrders.Any(w => w.Name == "Fixed light" && w.Status == WorkOrderStatusEnum.Completed && Logged(w.MasterID, "Replaced the bulb")), "The closed work order did not reach the server");
        }
    }
}
