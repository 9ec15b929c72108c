/*
 * Runs the client against a fresh in-process FMServer to cover sign-in, rights and folder counts,
 * the error answer, session checks, and work-order and help-desk saves. Unlike
 * ServiceBuildingsTests, the constructor does not sign in, so each test signs in itself or, in
 * CallWithoutSessionIsRefused, stays signed out. Tests read and change server.State directly to
 * set up or check the server's side.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using FM.Service;
using Xunit;

namespace FM.Tests
{
    /// <summary>The service client against FMServer started in-process: sign-in, the error answer, and actions the server keeps.</summary>
    [Collection("WS")]
    public class ServiceTests : IDisposable
    {
        readonly FMServer.Server server = FMServer.Server.Start(0);
        readonly MobilePMServiceClient client = new MobilePMServiceClient();

        public ServiceTests()
        {
            // WS.EndPoint is static and shared with the other service tests; the WS collection
            // keeps them from running at the same time.
            WS.EndPoint = server.Url;
        }

        public void Dispose()
        {
            server.Stop();
        }

        [Fact]
        public async Task SignedInUserGetsTheirRightsAndInboxCount()
        {
            await client.LoginAsync("anna@example.com", "anna123");

            var settings = await client.GetUserSettingsAsync();
            Assert.True(settings.AllowEditPreventiveMaintenance);
            Assert.False(settings.IsExternal);
            Assert.Equal(4, settings.ModuleCount);
            var inbox = (await client.GetWorkOrderFoldersAsync()).Single(f => f.Name == "Inbox");
            // A fresh server's inbox holds two work orders; closing one in
            // ClosedWorkOrderLeavesInboxAndRegisteredTicketIsListed leaves one.
            Assert.Equal(2, inbox.Count);
        }

        [Fact]
        public async Task WrongPasswordIsTheMessageThatLogsOut()
        {
            var e = await Assert.ThrowsAsync<ServiceException>(() => client.LoginAsync("anna@example.com", "wrong"));

            // App.UserRightsFailed logs the user out on exactly this message.
            Assert.Equal("Unknown user: Wrong password", e.Message);
            // A failed login leaves the client with no session.
            Assert.Null(client.Session);
        }

        [Fact]
        public async Task ErrorAnswerReachesOnErrorWithItsXml()
        {
            await client.LoginAsync("anna@example.com", "anna123");
            var answer = new TaskCompletionSource<(Exception, XElement)>();

            // Here the first callback is the error path and must be reached; the result callback
            // fails the task, so a success answer cannot pass.
            client.BeginGetOfflinePMFolder(999, (e, xml) => answer.SetResult((e, xml)), r => answer.SetException(new Exception("no error answer")));

            var (error, errorXml) = await answer.Task;
            Assert.IsType<ServiceException>(error);
            Assert.Equal("NotFound", (string)errorXml.Element("Type"));
            Assert.Equal("No folder 999", error.Message);
        }

        [Fact]
        public async Task CallWithoutSessionIsRefused()
        {
            // No login was made, so the server answers with a Session error.
            var e = await Assert.ThrowsAsync<ServiceException>(() => client.GetWorkOrderFoldersAsync());

            Assert.Equal("Session", (string)e.Xml.Element("Type"));
        }

        [Fact]
        public async Task SessionEndsWhenThePasswordChanges()
        {
            await client.LoginAsync("anna@example.com", "anna123");
            // Changing the stored password on the server ends the session that is already open.
            server.State.Users.Single(u => u.Email == "anna@example.com").Password = "changed";

            var e = await Assert.ThrowsAsync<ServiceException>(() => client.GetUserSettingsAsync());

            // The next call fails with the same message as a wrong password at sign-in.
            Assert.Equal("Unknown user: Wrong password", e.Message);
        }

        [Fact]
        public async Task ClosedWorkOrderLeavesInboxAndRegisteredTicketIsListed()
        {
            await client.LoginAsync("anna@example.com", "anna123");
            var workOrder = await client.GetWorkOrderAsync(1001);
            workOrder.Action = WorkOrderActionEnum.CompleteAndClose;
            workOrder.MinutesRegistered = 30;
            workOrder.TimeAccountMasterID = 801;

            // After the save, folder 2 no longer lists the work order and folder 4 does, and the
            // inbox count drops by one.
            await client.SaveWorkOrderAsync(workOrder);
            var ticket = await client.SaveHelpDeskAsync(new HelpDeskMobile { TopicMasterId = 901, Description = "Door is stuck", RelatedBuildingMasterID = 1 }, HelpDeskMobileAction.Create);

            var folders = await client.GetWorkOrderFoldersAsync();
            Assert.Equal(1, folders.Single(f => f.Name == "Inbox").Count);
            Assert.DoesNotContain(await client.GetWorkOrdersForFolderAsync(2), i => i.MasterID == 1001);
            Assert.Contains(await client.GetWorkOrdersForFolderAsync(4), i => i.MasterID == 1001);
            var closed = await client.GetWorkOrderAsync(1001);
            Assert.True(closed.IsEditable);
            Assert.Equal(30, closed.MinutesRegistered);
            // Folder 519 lists the new ticket with its description.
            Assert.Contains(await client.GetWorkOrdersForFolderAsync(519), i => i.MasterID == ticket.MasterID && i.HelpDeskDescription == "Door is stuck");
            // The New tickets count equals the registered tickets the server holds, the new one
            // included.
            Assert.Equal(server.State.Tickets.Count(t => t.HDStatus == HelpDeskStatusEnum.Registered), folders.Single(f => f.Name == "New tickets").Count);
        }
    }
}
