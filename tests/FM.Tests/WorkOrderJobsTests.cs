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
            var shown = OpenAction("Clean gutters", "Work order WO-1006", "Cancel");

            Assert.Contains("The order has been cancelled.", shown);
            screen.Execute("answer OK");
            WaitFor(() => server.State.WorkOrders.First(w => w.MasterID == 1006).Status == WorkOrderStatusEnum.Cancelled, "The cancel did not reach the server");
        }

        // Jobs H10, H11: a message to a new ticket's reporter reaches its history; a finished ticket's Reopen sends
        // only the message to the reporter and registers the ticket again, which leaves its folder's list empty.
        [Theory]
        [InlineData(519, "Water and drains", 1101, "message to reporter", HelpDeskStatusEnum.Registered, true)]
        [InlineData(8, "Light and power", 1104, "Reopen", HelpDeskStatusEnum.Registered, false)]
        public void TicketActionSendsTheMessageToTheReporter(int folderID, string row, int masterID, string action, HelpDeskStatusEnum status, bool staysListed)
        {
            Folder(folderID, "", CalbedexFmObjectTypeEnum.Ticket, row);
            var shown = screen.Execute("tap " + N(OpenReport(row, "Ticket HD-" + masterID), action));
            Assert.Contains("Message to reporter", shown);
            screen.Execute("type " + N(shown, "editor") + " We are on our way");
            screen.Execute("tool 1");

            WaitFor(() => Logged(masterID, "We are on our way"), "The message did not reach the server");
            Assert.Equal(status, server.State.Tickets.First(t => t.MasterID == masterID).HDStatus);
            screen.Execute("back");
            WaitFor(() => screen.Execute("refresh").Contains(row) == staysListed, "The folder's list does not follow the ticket");
        }

        // Jobs W25-W31, W33-W35, W36 (reject, completed, to dispatcher): each form, chosen on the report by Anna or
        // (folder 512) by the external executor, sends its text with its action, and the server moves the work order
        // on (messages leave its status as it was).
        [Theory]
        [InlineData(538, "Repair door lock", 1007, "Approve", WorkOrderStatusEnum.Approved)]
        [InlineData(538, "Repair door lock", 1007, "Reject", WorkOrderStatusEnum.Started)]
        [InlineData(538, "Leaking tap", 1001, "Reject and close", WorkOrderStatusEnum.Cancelled)]
        [InlineData(4, "Paint fence", 1004, "Reopen", WorkOrderStatusEnum.Registered)]
        [InlineData(538, "Unblock drain", 1009, "message to external", WorkOrderStatusEnum.Started)]
        [InlineData(538, "Unblock drain", 1009, "message to reporter", WorkOrderStatusEnum.Started)]
        [InlineData(512, "Unblock drain", 1009, "Register partial progress", WorkOrderStatusEnum.Done)]
        [InlineData(512, "Clean gutters", 1006, "Employee completion accepted", WorkOrderStatusEnum.Completed)]
        [InlineData(512, "Clean gutters", 1006, "Reject completion", WorkOrderStatusEnum.Started)]
        [InlineData(512, "Unblock drain", 1009, "message to customer", WorkOrderStatusEnum.Started)]
        [InlineData(512, "Repair pump", 1005, "Reject response", WorkOrderStatusEnum.Registered)]
        [InlineData(512, "Unblock drain", 1009, "Item is completed external", WorkOrderStatusEnum.Done)]
        [InlineData(512, "Unblock drain", 1009, "Send to dispatcher", WorkOrderStatusEnum.Done)]
        public void ActionFormSendsItsTextAndMovesTheWorkOrder(int folderID, string row, int masterID, string action, WorkOrderStatusEnum status)
        {
            var shown = ExternalOrAnnasAction(folderID, row, masterID, action);
            screen.Execute("type " + N(shown, "editor") + " Form text");
            screen.Execute("tool 1");

            WaitFor(() => Logged(masterID, "Form text"), "The text did not reach the server");
            Assert.Equal(status, server.State.WorkOrders.First(w => w.MasterID == masterID).Status);
        }

        /// <summary>The action's form, chosen on the work order's report in the folder; folder 512 is the external executor's.</summary>
        string ExternalOrAnnasAction(int folderID, string row, int masterID, string action)
        {
            if (folderID == 512)
                SignIn("carl@pipes.example.com", "carl123");
            Folder(folderID, "", CalbedexFmObjectTypeEnum.WorkOrder, row);
            return screen.Execute("tap " + N(OpenReport(row, "Work order WO-" + masterID), action));
        }

        // Job W33: a message to the customer is required; an empty one is not sent and the form stays.
        [Fact]
        public void EmptyMessageIsNotSent()
        {
            ExternalOrAnnasAction(512, "Unblock drain", 1009, "message to customer");

            Assert.Contains("== Save preventive maintenance send message to customer ==", screen.Execute("tool 1"));
            Assert.Equal(0, Outbox<WorkOrderAction>.Instance.GetAllActionsCount());
        }

        // Job W25: where time registration is required, an approval without time spent is not sent.
        [Fact]
        public void ApprovalWithoutRequiredTimeIsNotSent()
        {
            server.State.Users.First(u => u.Email == Email).Rights.Add("TimeRegistrationRequired");
            UserCache.Instance.UpdateSettingsAsync().Wait();
            ExternalOrAnnasAction(538, "Repair door lock", 1007, "Approve");

            Assert.Contains("Time spent", screen.Execute("tool 1"));
            Assert.Contains("== Approve ==", screen.Execute("answer OK"));
            Assert.Equal(WorkOrderStatusEnum.PhotoAdded, server.State.WorkOrders.First(w => w.MasterID == 1007).Status);
        }

        // Job W23: time registered on a started work order reaches it with its time account.
        [Fact]
        public void TimeConsumptionReachesTheWorkOrder()
        {
            var shown = OpenAction("Replace light tubes", "Work order WO-1002", "Time consumption");
            // The time spent is required, though the setting does not ask for time registration.
            var alert = screen.Execute("tool 1");
            Assert.Contains("Time spent", alert.Substring(alert.IndexOf("** alert: Missing fields **")));
            screen.Execute("answer OK");
            screen.Execute("tap " + N(shown, "Time account"));
            WaitFor(() => (shown = screen.Execute("show")).Contains("Overtime"), "The time accounts are not offered");
            shown = screen.Execute("tap " + N(shown, "Overtime"));
            screen.Execute("type " + N(shown, "entry (Time spent") + " 45");
            screen.Execute("tool 1");

            WaitFor(() => Logged(1002, "Overtime"), "The time did not reach the server");
            Assert.Contains(server.State.TimeConsumptions.ToList(), t => t.WorkOrderMasterID == 1002 && t.Amount == 45 && t.TimeAccountMasterID == 802);
        }

        // Jobs W24, W23's rule: with time registration required, Complete names "Time spent" until entered; then the
        // order is closed with the time.
        [Fact]
        public void CompleteNeedsTheTimeSpentWhenRequired()
        {
            UserCache.Instance.Settings.TimeRegistrationRequired = true;
            var shown = OpenAction("Replace light tubes", "Work order WO-1002", "Complete");
            var alert = screen.Execute("tool 1");
            Assert.Contains("Time spent", alert.Substring(alert.IndexOf("** alert: Missing fields **")));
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
            var workOrder = WS.S.GetWorkOrderAsync(1005).Result;
            var shown = Show(() => new EditWorkOrderActionPage(WorkOrderMobileAction.ExternalApproveOrder, workOrder));
            Assert.Contains("Execution date", screen.Execute("tool 1").Split("** alert: Missing fields **")[1]);
            screen.Execute("answer OK");

            var date = DateTime.Today.AddDays(5);
            screen.Execute("pick " + Regex.Match(shown, @"(\d+)\. date ").Groups[1].Value + " " + date.ToString("yyyy-MM-dd"));
            screen.Execute("tool 1");
            WaitFor(() => server.State.WorkOrders.First(w => w.MasterID == 1005).Status == WorkOrderStatusEnum.Accepted, "The approval did not reach the server");
            Assert.Equal(date, server.State.WorkOrders.First(w => w.MasterID == 1005).ExecutionDate.Date);
        }

        // Job W37: the completion form of a work order made from a ticket offers "Send ticket", which registers a
        // case on the ticket's building.
        [Fact]
        public void CompletionFormSendsATicketFromItsFooter()
        {
            var shown = OpenAction("Unblock drain", "Work order WO-1009", "Complete");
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

        // Job W38 (attachments): a photo of a report entry opens the gallery, and Back returns to the report.
        [Fact]
        public void ReportPhotoOpensTheGallery()
        {
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, "Replace light tubes");
            var shown = screen.Execute("tap " + N(Report("Replace light tubes", "Work order WO-1002"), "photo-1002"));
            Assert.Contains("\"1 / 1\"", shown);

            Assert.Contains("== Work order WO-1002 ==", screen.Execute("back"));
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

        // Job H9 (edit): a topic changed in the ticket's form reaches the server.
        [Fact]
        public void EditFromTheReportChangesTheTicketsTopic()
        {
            Folder(519, "New tickets", CalbedexFmObjectTypeEnum.Ticket, "Water and drains");
            var shown = screen.Execute("tap " + N(OpenReport("Water and drains", "Ticket HD-1101"), "Edit help desk"));
            screen.Execute("tap " + N(shown, "Topic *"));
            screen.Execute("answer Indoor climate");
            screen.Execute("tool 1");

            WaitFor(() => server.State.Tickets.First(t => t.MasterID == 1101).TopicMasterId == 903, "The topic did not reach the server");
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
            var shown = Show(() => new EditWorkOrderPage(new WorkOrderMobile()));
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
            var ticket = WS.S.GetTicketAsync(1101).Result;
            var shown = Show(() => new EditWorkOrderPage(ticket));
            Allocate();
            shown = screen.Execute("tool 1");

            WaitFor(() => server.State.WorkOrders.Any(w => w.RelatedHelpDeskMasterIDs?.Contains(1101) == true), "No work order for the ticket reached the server");
        }

        // Job W14: saving a new work order with an external executor asks whether to order it; Order sends it ordered.
        [Fact]
        public void SavingWithAnExecutorOrdersItAtOnce()
        {
            var shown = Show(() => new EditWorkOrderPage(new WorkOrderMobile()));
            screen.Execute("type " + N(shown, "Work order title") + " Clear drain");
            Allocate();
            shown = screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"(\d+)\. row\n\s*\d+\. ""External responsible").Groups[1].Value);
            shown = screen.Execute("tap " + N(shown, "Nordic Pipes"));
            shown = screen.Execute("tool 1");
            Assert.Contains("Order the work order?", shown);
            shown = screen.Execute("answer Order");

            WaitFor(() => server.State.WorkOrders.Any(w => w.Name == "Clear drain" && w.Status == WorkOrderStatusEnum.ORDERED), "The ordered work order did not reach the server");
        }

        // Job W11: an expected cost with its account and project is saved with the new work order.
        [Fact]
        public void EconomyIsSavedWithTheWorkOrder()
        {
            var shown = Show(() => new EditWorkOrderPage(new WorkOrderMobile()));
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
            var shown = Show(() => new EditWorkOrderPage(new WorkOrderMobile()));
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
            Show(() => new EditWorkOrderPage(new WorkOrderMobile()));
            Allocate();
            var shown = screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"(\d+)\. row\n\s*\d+\. ""External responsible").Groups[1].Value);
            screen.Execute("tap " + N(shown, "Nordic Pipes"));
            // Without a building the picker opens all the same.
            Assert.Contains("== Contact ==", screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"(\d+)\. row\n\s*\d+\. ""Contact").Groups[1].Value));
            screen.Execute("back");
            screen.Execute("tap " + N(screen.Execute("show"), "Place on building"));
            screen.Execute("tap " + N(screen.Execute("tool 1"), "Main Office"));

            shown = screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"(\d+)\. row\n\s*\d+\. ""Contact").Groups[1].Value);
            Assert.Contains("row Anna Berg", shown);
            Assert.Contains("row Dorte Krog | Main Office", screen.Execute("pick " + N(shown, "picker") + " Contact persons"));
            // A new work order has no reporters yet.
            Assert.DoesNotContain(" row ", screen.Execute("pick " + N(shown, "picker") + " Reporters"));
            // A search matches whatever the case of its letters.
            screen.Execute("pick " + N(shown, "picker") + " Contact persons");
            Assert.Contains("row Dorte Krog", screen.Execute("type " + N(shown, "search") + " Dorte"));
            screen.Execute("pick " + N(shown, "picker") + " Team members");
            Assert.Contains("row Anna Berg", screen.Execute("type " + N(shown, "search") + " Anna"));
        }

        // Job W15: saving a work order whose malfunction was not corrected opens the close form from the report's
        // editor; sending it closes the order with the editor's changes.
        [Fact]
        public void NotCorrectedWorkOrderIsClosedFromTheEditor()
        {
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, "Broken window");
            Report("Broken window", "Work order WO-1008");
            screen.Execute("type " + N(screen.Execute("tool 1"), "entry (Work order title)") + " Broken window, hall");
            var shown = screen.Execute("tool 1");
            Assert.Contains("== Create work order and close as not placed ==", shown);
            screen.Execute("type " + N(shown, "editor") + " Pane replaced");
            screen.Execute("tool 1");

            WaitFor(() => server.State.WorkOrders.First(w => w.MasterID == 1008).Status == WorkOrderStatusEnum.Completed && Logged(1008, "Pane replaced"), "The close did not reach the server");
            Assert.Equal("Broken window, hall", server.State.WorkOrders.First(w => w.MasterID == 1008).Name);
        }
    }
}
