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
    /// <summary>The work-order pages (list, report, action forms, pickers, outbox), driven on the text screen against FMServer in-process.</summary>
    [Collection("WS")]
    public partial class WorkOrderPagesTests : SignedInPageTests
    {
        public WorkOrderPagesTests() : base("Work orders")
        {
        }

        public override void Dispose()
        {
            // Closing the pages lets their view models leave the shared caches and outboxes.
            while (navigation.Navigation.ModalStack.Count > 0)
                navigation.Navigation.PopModalAsync(false);
            navigation.PopToRootAsync(false);
            if (Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Count > 0)
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(false);
            screen.Execute("show");
            base.Dispose();
        }

        string Show(Func<Page> create)
        {
            Device.BeginInvokeOnMainThread(() => navigation.PushAsync(create()));
            return screen.Execute("show");
        }

        void WaitFor(Func<bool> condition, string what)
        {
            for (var i = 0; i < 100; i++)
            {
                if (condition())
                    return;
                Thread.Sleep(100);
            }
            throw new TimeoutException(what + "\n" + screen.Execute("show"));
        }

        /// <summary>Whether the object's history on the server holds the line.</summary>
        bool Logged(int masterID, string line) => server.State.History.ToList().Any(h => h.MasterID == masterID && h.Lines.Contains(line));

        // Job W22: a note from the Comment form reaches the work order's history.
        [Fact]
        public void CommentFormSendsTheNote()
        {
            var workOrder = WS.S.GetWorkOrderAsync(1001).Result;
            var shown = Show(() => new EditWorkOrderActionPage(WorkOrderMobileAction.Comment, workOrder));
            shown = screen.Execute("type " + N(shown, "editor") + " Washer ordered");
            screen.Execute("tool 1");

            WaitFor(() => Logged(1001, "Washer ordered"), "The note did not reach the server");
        }

        // Jobs W3, W2: a status change made offline waits in the outbox page and leaves it when a pull sends it.
        [Fact]
        public void OfflineStopWaitsInTheOutboxUntilAPullSendsIt()
        {
            var workOrder = WS.S.GetWorkOrderAsync(1001).Result;
            screen.Execute("offline");
            var stop = new EditWorkOrderActionPage(WorkOrderMobileAction.Stop, workOrder);
            Assert.False(stop.PushToNavigation);

            var shown = Show(() => new PMOutboxPage());
            Assert.Contains("Leaking tap", shown);
            screen.Execute("online");
            shown = screen.Execute("refresh");

            WaitFor(() => server.State.WorkOrders.First(w => w.MasterID == 1001).Status == WorkOrderStatusEnum.Stopped, "The stop was not sent");
            WaitFor(() => screen.Execute("show").Contains("The outbox is empty"), "The outbox page still lists the action");
        }

        // Job W32: the external executor assigns the work order to an employee, who is named as missing until picked
        // and then as the report's responsible.
        [Fact]
        public void ExternalExecutorAssignsAnEmployee()
        {
            var shown = ExternalOrAnnasAction(512, "Unblock drain", 1009, "Assign to user");
            var alert = screen.Execute("tool 1");
            Assert.Contains("Employee", alert.Substring(alert.IndexOf("** alert: Missing fields **")));
            screen.Execute("answer OK");

            screen.Execute("tap " + N(screen.Execute("tap " + N(shown, "Employee")), "Erik Sand"));
            screen.Execute("tool 1");
            WaitFor(() => screen.Execute("show").Contains("\"Erik Sand\""), "The report does not name the assigned employee");
        }

        // Job W10: with a service agreement the executor picker offers only its company, and a tap reports it.
        [Fact]
        public void ExecutorPickerKeepsToTheServiceAgreement()
        {
            var page = new SelectOrganizationPage(OrganisationObjectType.ExternalExecutor, 0, 11, 601, 1);
            object chosen = null;
            page.ItemSelected += (sender, item) => chosen = item;
            var shown = Show(() => page);

            Assert.DoesNotContain("City Electric", shown);
            screen.Execute("tap " + N(shown, "Nordic Pipes"));
            Assert.Equal(301, Assert.IsType<RPC_Company>(chosen).MasterID);
        }

        // Job W12: a weekly repetition on chosen days gets the server's description and is reported on save.
        [Fact]
        public void WeeklyRepetitionOnChosenDaysIsDescribedAndSaved()
        {
            var page = new FMApp.Common.Views.SelectRepetitionPage(null);
            string description = null;
            PreventivePlanMobile plan = null;
            page.RepetitionTextChangedHandler += (sender, text) => description = text;
            page.RepetitionSelected += (sender, selected) => plan = selected;
            var shown = Show(() => page);

            shown = screen.Execute("pick " + N(shown, "picker") + " Weekly");
            shown = screen.Execute("tap " + N(shown, "[Select days]"));
            screen.Execute("tap " + N(shown, "Monday"));
            shown = screen.Execute("tap " + N(screen.Execute("show"), "Thursday"));
            shown = screen.Execute("tool 1");
            Assert.Contains("Monday, Thursday", shown);
            screen.Execute("tool 1");

            WaitFor(() => !string.IsNullOrEmpty(description), "No description came back");
            Assert.Equal(PlanIntervalMobileTypeEnum.Week, plan.IntervalType);
            Assert.Equal("1,4", plan.Weekdays);
        }

        /// <summary>The number of the list row whose cell shows the text.</summary>
        static string Row(string shown, string text) => Regex.Match(shown, @"(\d+)\. row\n\s*\d+\. """ + Regex.Escape(text)).Groups[1].Value;

        // Jobs W4, W16, W18, W19: a folder lists its work orders under deadline headers; a tapped one opens its
        // report, whose reply button offers the actions, and Start reaches the server.
        [Fact]
        public void FolderListOpensTheReportAndStartsTheWorkOrder()
        {
            var shown = Show(() => new WorkOrderListPage(new WorkOrderFolder { FolderID = 538, Name = "All open", ObjectType = CalbedexFmObjectTypeEnum.WorkOrder }));
            WaitFor(() => (shown = screen.Execute("show")).Contains("Leaking tap"), "The folder shows no work orders");

            shown = screen.Execute("tap " + Row(shown, "Leaking tap"));
            WaitFor(() => (shown = screen.Execute("show")).Contains("== Work order WO-1001 ==") && shown.Contains("ReplyFab"), "The report did not load");
            shown = screen.Execute("tap " + N(shown, "ReplyFab"));
            shown = screen.Execute("tap " + N(shown, "Start"));

            Assert.Contains("The work order has been started.", shown);
            screen.Execute("answer OK");
            WaitFor(() => server.State.WorkOrders.First(w => w.MasterID == 1001).Status == WorkOrderStatusEnum.Started, "The start did not reach the server");
        }

        WorkOrderListPage Folder(int folderID, string name, CalbedexFmObjectTypeEnum type, string waitFor)
        {
            var page = new WorkOrderListPage(new WorkOrderFolder { FolderID = folderID, Name = name, ObjectType = type });
            Show(() => page);
            WaitFor(() => screen.Execute("show").Contains(waitFor), "The folder does not show " + waitFor);
            return page;
        }

        string Report(string row, string title)
        {
            screen.Execute("tap " + Row(screen.Execute("show"), row));
            var shown = "";
            WaitFor(() => (shown = screen.Execute("show")).Contains("== " + title + " ==") && shown.Contains("ReplyFab"), "The report did not load");
            return shown;
        }

        /// <summary>Opens the report and its reply button's actions.</summary>
        string OpenReport(string row, string title) => screen.Execute("tap " + N(Report(row, title), "ReplyFab"));

        // Jobs W16, M4: offline, a report read before opens with its held data, and a pull leaves it as it was.
        [Fact]
        public void ReportReadBeforeOpensOffline()
        {
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, "Leaking tap");
            Report("Leaking tap", "Work order WO-1001");
            screen.Execute("back");
            screen.Execute("offline");

            Report("Leaking tap", "Work order WO-1001");
            Assert.Contains("Leaking tap", screen.Execute("refresh"));
        }

        // Jobs W5, W6: a search and a filter narrow the list; the filter bar counts the rows and clears the filter.
        [Fact]
        public void SearchAndFilterNarrowTheListUntilCleared()
        {
            // Due in this week's week number of next year.
            var calendar = new System.Globalization.CultureInfo("da-DK").Calendar;
            int Week(DateTime day) => calendar.GetWeekOfYear(day, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            var due = DateTime.Today.AddDays(364);
            server.State.WorkOrders.First(w => w.MasterID == 1002).EndDate = due.AddDays(7 * (Week(DateTime.Today) - Week(due)));
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, "Leaking tap");
            var shown = screen.Execute("type 1 pump");
            Assert.DoesNotContain("Leaking tap", shown);
            Assert.Contains("Repair pump", shown);
            screen.Execute("type 1 ");

            shown = screen.Execute("tool 1");
            screen.Execute("type " + N(shown, "Enter search") + " ventilation");
            shown = screen.Execute("tap " + N(shown, "[Apply]"));
            Assert.Contains("Check ventilation", shown);
            Assert.DoesNotContain("Leaking tap", shown);
            Assert.Contains("[Clear filter]", shown);

            shown = screen.Execute("tap " + N(shown, "[Clear filter]"));
            Assert.Contains("Leaking tap", shown);
            Assert.DoesNotContain("[Clear filter]", shown);

            // This week's filter leaves out the same week of next year.
            screen.Execute("tap " + N(screen.Execute("tool 1"), "Deadline filter"));
            shown = screen.Execute("tap " + N(screen.Execute("answer This week"), "[Apply]"));
            Assert.DoesNotContain("Replace light tubes", shown);
        }

        // Job W4: a folder with nothing in it says so instead of showing a blank list.
        [Fact]
        public void EmptyFolderSaysItHasNoWorkOrders()
        {
            Folder(536, "Overdue", CalbedexFmObjectTypeEnum.WorkOrder, "== Overdue ==");
            WaitFor(() => !UserCache.Instance.WorkOrderListCache.Updating, "The folder is still updating");

            Assert.Contains("No work orders", screen.Execute("show"));
        }

        // Job W6: the filter's status choice offers the statuses of the folder's type.
        [Fact]
        public void FilterStatusChoiceOffersTheFolderTypesStatuses()
        {
            Show(() => new WorkOrderListPage(UserCache.Instance.WorkOrderFolderCache.Folders.First(f => f.FolderID == 538)));
            var shown = screen.Execute("tool 1");
            shown = screen.Execute("tap " + N(shown, "Status filter"));

            Assert.Contains("Cancelled", shown);
        }

        // Job W6: sorted by estate, the work orders stand under their building's estate.
        [Fact]
        public void EstateSortingGroupsUnderTheEstates()
        {
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, "Leaking tap");
            var shown = screen.Execute("tool 1");
            shown = screen.Execute("tap " + N(shown, "\"Estate\""));
            shown = screen.Execute("tap " + N(shown, "[Apply]"));

            Assert.Contains("row Harbour Estate", shown);
            Assert.Contains("row North Estate", shown);

            // An estate gone from the estate cache still groups its work orders.
            server.State.Estates.RemoveAll(e => e.MasterID == 2);
            UserCache.Instance.EstateCache.UpdateAsync().Wait();
            shown = screen.Execute("tap " + N(screen.Execute("tool 1"), "[Apply]"));
            Assert.DoesNotContain("row North Estate", shown);
            Assert.Contains("Check ventilation", shown);
        }

        // Job W6: sorted by the closest building, each work order stays under its building's header.
        [Fact]
        public void ClosestSortingKeepsRowsUnderTheirHeader()
        {
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, "Leaking tap");
            var shown = screen.Execute("tool 1");
            shown = screen.Execute("tap " + N(shown, "Closest (GPS)"));
            shown = screen.Execute("tap " + N(shown, "[Apply]"));

            Assert.Contains("\n2. row Main Office\n", shown);
            Assert.True(shown.IndexOf("row Warehouse") > shown.IndexOf("Repair pump"), shown);
        }

        // Job W7: a reversed order stays reversed when the list is opened again.
        [Fact]
        public void ReversedOrderIsKeptWhenTheListIsOpenedAgain()
        {
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, "Leaking tap");
            screen.Execute("tool 2");
            screen.Execute("back");
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, "Leaking tap");

            var shown = screen.Execute("show");
            Assert.True(shown.IndexOf("row Future") < shown.IndexOf("row Next month") && shown.IndexOf("Repair pump") < shown.IndexOf("Leaking tap"), shown);
        }

        // Jobs H1, H2, H8: a ticket folder opens the ticket's report; Reject helpdesk opens its form and the
        // rejection reaches the server.
        [Fact]
        public void TicketReportRejectsTheTicket()
        {
            Folder(519, "New tickets", CalbedexFmObjectTypeEnum.Ticket, "Water and drains");
            var shown = OpenReport("Water and drains", "Ticket HD-1101");
            shown = screen.Execute("tap " + N(shown, "Reject help desk"));
            shown = screen.Execute("type " + N(shown, "editor") + " Not our building");
            screen.Execute("tool 1");

            WaitFor(() => server.State.Tickets.First(t => t.MasterID == 1101).HDStatus == HelpDeskStatusEnum.Rejected, "The ticket was not rejected");
        }

        // Job W38c: a tapped contact e-mail line on a report offers to mail that contact.
        [Fact]
        public void ContactLineOfTheReportOffersTheContact()
        {
            Folder(519, "New tickets", CalbedexFmObjectTypeEnum.Ticket, "Water and drains");
            var shown = Report("Water and drains", "Ticket HD-1101");
            shown = screen.Execute("tap " + N(shown, "dorte@example.com"));
            shown = screen.Execute("tap " + N(shown, "[Send mail]"));

            Assert.Contains("(opened mailto:dorte@example.com)", shown);
        }

        // Job W38c: a ticket with contacts has Contact on its report; a listed contact offers to mail them.
        [Fact]
        public void ContactButtonOfTheTicketOffersItsContacts()
        {
            Folder(519, "New tickets", CalbedexFmObjectTypeEnum.Ticket, "Water and drains");
            Report("Water and drains", "Ticket HD-1101");
            WaitFor(() => screen.Execute("show").Contains("[2] Contact"), "The report has no Contact button");
            // Turned, the report is built again and keeps its Contact button.
            Device.BeginInvokeOnMainThread(() => navigation.CurrentPage.Layout(new Rectangle(0, 0, 640, 360)));
            Assert.Contains("[2] Contact", screen.Execute("show"));
            var shown = screen.Execute("tool 2");
            Assert.Contains("== Contact ==", shown);
            shown = screen.Execute("tap " + N(shown, "ContactPersonView"));

            Assert.Contains("(opened mailto:dorte@example.com)", screen.Execute("tap " + N(shown, "[Send mail]")));
        }

        // The contact card keeps a phone number written in groups or with its country code, and dials it.
        [Fact]
        public void ContactCardKeepsThePhoneNumberWithItsCountryCode()
        {
            var shown = Show(() => new FMApp.Common.Views.ContactPage(new System.Collections.Generic.List<MobileContactPerson>
            {
                new MobileContactPerson { Name = "Dorte Krog", PhoneNumber = "+45 30 00 00 01" },
                new MobileContactPerson { Name = "Erik Sand", PhoneNumber = "004530000002" }
            }));
            Assert.Contains("\"004530000002\"", shown);

            Assert.Contains("(opened tel:+45 30 00 00 01)", screen.Execute("tap " + N(shown, "+45 30 00 00 01")));
        }

        // Job W17: Edit on a report opens the work order in the editor.
        [Fact]
        public void EditOnTheReportOpensTheEditor()
        {
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, "Leaking tap");
            Report("Leaking tap", "Work order WO-1001");

            var shown = screen.Execute("tool 1");
            Assert.Contains("== Edit work order ==", shown);
            Assert.Contains("Leaking tap", shown);
        }

        // Job W38b: Check in out scans the building's QR code to start the timer; the timer bar's stop scans
        // again, and the registered minutes reach the server.
        [Fact]
        public void CheckInAndStopFromTheTimerBarRegistersTime()
        {
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = new global::Common.Droid.Controls.ExtentedFormsAppCompatActivity();
            Folder(538, "All open", CalbedexFmObjectTypeEnum.WorkOrder, "Leaking tap");
            var shown = OpenReport("Leaking tap", "Work order WO-1001");
            // The camera question comes once; a grant from an earlier start is kept.
            if (screen.Execute("tap " + N(shown, "Check in out")).Contains("[Allow]"))
                screen.Execute("answer Allow");
            shown = screen.Execute("scan Building:1:1");
            Assert.Contains("You have checked in", shown);
            shown = screen.Execute("tap " + N(shown, "Close"));

            shown = screen.Execute("tap " + N(shown, "Scan to stop time"));
            shown = screen.Execute("scan Building:1:1");
            Assert.Contains("You have checked out", shown);
            screen.Execute("tap " + N(shown, "Register time"));

            Assert.Equal(-1, UserCache.Instance.Config.CurrentWorkOrderMasterID);
            WaitFor(() => !screen.Execute("show").Contains("Scan to stop time"), "The timer bar stays");
        }
    }
}

namespace FM.Tests
{
    /// <summary>The work-order tab from the start: the app launched through MainActivity on the stand-in host, signed in against FMServer.</summary>
    [Collection("WS")]
    public class WorkOrderStartTests : IDisposable
    {
        readonly FMServer.Server server = FMServer.Server.Start(0);
        readonly FMServer.VersionProxy proxy;
        FormsAppCompatActivity activity;
        readonly TextScreen screen;

        public WorkOrderStartTests()
        {
            proxy = FMServer.VersionProxy.Start(0, server.State);
            System.Net.Http.HttpClient.DefaultProxy = new System.Net.WebProxy(proxy.Url) { BypassProxyOnLocal = true };
            // The first launch registers the platform services a stored login is cleared with; the test starts logged out.
            Launch().Execute("show");
            global::Common.Models.UserData.LogOut();
            screen = Launch();
            screen.Execute("type 1 anna@example.com");
            screen.Execute("type 2 anna123");
            screen.Execute("type 3 " + server.Url);
            screen.Execute("tap 4");
        }

        public void Dispose()
        {
            var folder = UserCache.Instance?.Folder;
            AndroidHost.Host.Stop(activity);
            UserCache.LogOut();
            global::Common.Models.UserData.LogOut();
            proxy.Stop();
            server.Stop();
            if (folder != null && Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        TextScreen Launch()
        {
            if (activity != null)
                AndroidHost.Host.Stop(activity);
            UserCache.LogOut();
            WS.S.Session = null;
            WS.EndPoint = null;
            activity = AndroidHost.Host.Launch();
            return activity.Screen;
        }

        string WaitFor(string text)
        {
            var shown = screen.Execute("show");
            for (var i = 0; i < 100 && !shown.Contains(text); i++)
            {
                Thread.Sleep(100);
                shown = screen.Execute("show");
            }
            Assert.Contains(text, shown);
            return shown;
        }

        static string N(string shown, string text) => Regex.Match(shown, @"(\d+)\. [^\n]*" + Regex.Escape(text)).Groups[1].Value;

        // Jobs W1, W4, W16, W2: the tab's folders open their list, a listed work order opens its report, and an
        // action sent from it refreshes the tab (which sends the outbox again) without blocking the app.
        [Fact]
        public void FolderOfTheTabListsItsWorkOrdersAndOpensOne()
        {
            var shown = WaitFor("All open");
            screen.Execute("tap " + N(shown, "All open"));
            shown = WaitFor("Check ventilation");
            Assert.Contains("== All open ==", shown);

            screen.Execute("tap " + Regex.Match(shown, @"(\d+)\. row\n\s*\d+\. ""Check ventilation").Groups[1].Value);
            shown = WaitFor("ReplyFab");
            shown = screen.Execute("tap " + N(shown, "ReplyFab"));
            shown = screen.Execute("tap " + N(shown, "Stop"));
            Assert.Contains("Action executed", shown);
            screen.Execute("answer OK");

            for (var i = 0; i < 100 && server.State.WorkOrders.Single(w => w.MasterID == 1003).Status != WorkOrderStatusEnum.Stopped; i++)
                Thread.Sleep(100);
            Assert.Equal(WorkOrderStatusEnum.Stopped, server.State.WorkOrders.Single(w => w.MasterID == 1003).Status);
            WaitFor("== Work order WO-1003 ==");
        }

        // The version check: "Log out" on the new-version alert over the Work orders tab ends on the login screen.
        [Fact]
        public void LogOutOnTheNewVersionAlertEndsOnTheLoginScreen()
        {
            WaitFor("All open");
            server.State.MinimumVersions["android"] = "99.0.0";
            // The app comes back to the front, as Android resumes it, and checks the version again.
            Device.BeginInvokeOnMainThread(() => Application.Current.SendResume());
            WaitFor("[Log out]");

            screen.Execute("answer Log out");
            Assert.Contains("== Log in ==", WaitFor("== Log in =="));
        }

        // Job W8: the tab's add button opens a new work order, which is not saved without its title; with a cost but
        // no building it is not asked for a project, which only a building's order needs.
        [Fact]
        public void NewWorkOrderFromTheTabNeedsATitle()
        {
            var shown = WaitFor("ComposeFAB");
            screen.Execute("tap " + N(shown, "ComposeFAB"));
            shown = WaitFor("== New work order ==");
            UserCache.Instance.Settings.UseProjectForBudgetAndInvoice = UserCache.Instance.Settings.UseProjectForAllWorkorders = true;
            screen.Execute("type " + N(shown, "entry (Expected cost)") + " 500");

            shown = screen.Execute("tool 1");
            Assert.Contains("Missing fields", shown);
            Assert.Contains("Work order title", shown);
            Assert.DoesNotContain("Project", shown.Substring(shown.IndexOf("Missing fields")));
            screen.Execute("answer OK");
        }
    }
}
