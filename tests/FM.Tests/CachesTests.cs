/*
 * Checks the signed-in user's caches and the offline action queue against an FMServer that runs
 * inside the test process. Each test gets a fresh server and a customer ID that no other test
 * uses. The constructor points WS at that server, and Dispose logs the user out and deletes the
 * folder the user's cache wrote to. Restart drops and recreates the UserCache, so a test can stop
 * the server first and prove that what follows came from disk. GatedCache holds a cache read open
 * so a test can overlap two reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common.Caching.Synchronization;
using Common.DependencyServices;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using Xamarin.Forms;
using Xunit;

namespace FM.Tests
{
    /// <summary>The user's caches and queued actions against FMServer started in-process.</summary>
    [Collection("WS")]
    public class CachesTests : IDisposable
    {
        /// <summary>
        /// Must name a user the server knows, since the password test finds exactly one user with
        /// this address in server.State.
        /// </summary>
        const string Email = "anna@example.com";
        readonly FMServer.Server server = FMServer.Server.Start(0);
        /// <summary>A customer id of this test alone, so the user's cache folder starts empty.</summary>
        readonly string customerID = "test-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Registers the app settings and file system services before any test builds a UserCache,
        /// and points WS at this test's own server through server.Url.
        /// </summary>
        public CachesTests()
        {
            Forms.Init(null, null);
            DependencyService.Register<IAppSettings, global::Common.Droid.DependencyServices.AppSettings>();
            DependencyService.Register<IFileSystem, global::Common.Droid.DependencyServices.FileSystem>();
            WS.EndPoint = server.Url;
        }

        public void Dispose()
        {
            // The folder is read before LogOut ends the current cache, and the null-conditional
            // covers a test that never set a user. The folder is deleted only after the server has
            // stopped.
            var folder = UserCache.Instance?.Folder;
            UserCache.LogOut();
            server.Stop();
            if (folder != null && Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        /// <summary>
        /// Signs in on the server, then makes the cache for this test's customer, then fills its
        /// settings from the server, in that order.
        /// </summary>
        async Task SignInAsync(string password = "anna123")
        {
            await WS.S.LoginAsync(Email, password);
            UserCache.SetUser(Email, customerID);
            await UserCache.Instance.UpdateSettingsAsync();
        }

        /// <summary>What App() does on a start: a new cache for the stored user.</summary>
        void Restart()
        {
            UserCache.LogOut();
            UserCache.SetUser(Email, customerID);
        }

        [Fact]
        public async Task RightsComeFromTheSignedInUsersSettingsAndSurviveARestart()
        {
            UserCache.SetUser(Email, customerID);
            // A user never signed in on the device has no modules (App logs such a user out).
            Assert.Equal(0, UserCache.Instance.Settings.ModuleCount);

            await SignInAsync();
            // Stopping the server before Restart means the four modules and the rights asserted
            // next can only come from what the first cache saved.
            server.Stop();
            Restart();

            Assert.Equal(4, UserCache.Instance.Settings.ModuleCount);
            Assert.True(UserCache.Instance.Settings.AllowEditPreventiveMaintenance);
            Assert.False(UserCache.Instance.Settings.IsExternal);
        }

        [Fact]
        public async Task AChangedPasswordReachesTheFailureHandlerWithTheLogOutMessage()
        {
            await SignInAsync();
            // Changing the password on the server side makes the stored login fail at the next
            // permission check.
            server.State.Users.Single(u => u.Email == Email).Password = "changed";
            var failed = new TaskCompletionSource<Exception>();

            UserCache.Instance.CheckUserPermissions((e, xml) => failed.SetResult(e));

            Assert.Equal("Unknown user: Wrong password", (await failed.Task).Message);
        }

        [Fact]
        public async Task WithoutTheServerACacheKeepsAndAfterARestartShowsWhatItReadLast()
        {
            await SignInAsync();
            var folders = UserCache.Instance.WorkOrderFolderCache;
            await folders.UpdateAsync();
            Assert.Equal(2, folders.GetInboxCount());
            Assert.Null(folders.LastError);

            // With the server gone the read fails: Failed is raised and LastError is set, but the
            // two inbox entries already read are kept.
            server.Stop();
            var failed = false;
            folders.Failed += (s, e) => failed = true;
            await folders.UpdateAsync();

            Assert.True(failed);
            Assert.NotNull(folders.LastError);
            Assert.Equal(2, folders.GetInboxCount());

            Restart();
            var changed = false;
            UserCache.Instance.WorkOrderFolderCache.CacheChanged += (s, e) => changed = true;
            // loadFromCache: true lets the new cache show the saved folders with no server, and
            // raise CacheChanged for them.
            await UserCache.Instance.WorkOrderFolderCache.UpdateAsync(loadFromCache: true);
            Assert.True(changed);
            Assert.Equal("Inbox", UserCache.Instance.WorkOrderFolderCache.Folders.First(f => !f.IsHeader).Name);
            Assert.Equal(2, UserCache.Instance.WorkOrderFolderCache.GetInboxCount());
        }

        [Fact]
        public async Task AnActionQueuedOfflineIsSentOnReconnectAndTheInboxCountFollows()
        {
            await SignInAsync();
            var folders = UserCache.Instance.WorkOrderFolderCache;
            await folders.UpdateAsync();
            var workOrder = await WS.S.GetWorkOrderAsync(1002);
            // The queue's file sits inside the user's folder, so Dispose removes it with the rest.
            var outbox = new Outbox<WorkOrderAction>(Path.Combine(UserCache.Instance.Folder, "test-outbox", Outbox<WorkOrderAction>.FileName));

            // With WS pointed at an unreachable endpoint, the first Fire keeps the action queued
            // and the inbox count stays at 2. The asserts right after each Fire(true) show it
            // returns with its work done.
            WS.EndPoint = "http://127.0.0.1:1/";
            outbox.AddAction(new WorkOrderAction(workOrder, WorkOrderMobileAction.CompleteAndClose));
            outbox.Fire(true);
            Assert.Equal(1, outbox.GetAllActionsCount());
            Assert.Equal(2, folders.GetInboxCount());

            WS.EndPoint = server.Url;
            outbox.Fire(true);

            Assert.Equal(0, outbox.GetAllActionsCount());
            Assert.Equal(WorkOrderStatusEnum.Completed, server.State.WorkOrders.Single(w => w.MasterID == 1002).Status);
            // The sent action started a new read of the folders; without it the fresh counts are kept.
            await folders.UpdateAsync(alwaysUpdate: false);
            Assert.Equal(1, folders.GetInboxCount());
        }

        /// <summary>A cache whose read takes the source's value at its start and answers when the test opens the gate.</summary>
        class GatedCache : Cache<string>
        {
            public string Source = "before the action";
            public readonly TaskCompletionSource<bool> Gate = new TaskCompletionSource<bool>(), Started = new TaskCompletionSource<bool>();

            public GatedCache() : base(Path.Combine(Path.GetTempPath(), "gated-" + Guid.NewGuid().ToString("N"))) { }

            public string Held => Data;

            protected override string Name => "gated";

            protected override async Task<string> FetchAsync()
            {
                // Source is read before Started is signalled, so a change the test makes after
                // awaiting Started misses this read.
                var value = Source;
                Started.TrySetResult(true);
                await Gate.Task;
                return value;
            }
        }

        // A refresh asked for while an older read is under way (a report read again after its action was sent) reads
        // the server once more, so it shows what the older read missed.
        [Fact]
        public async Task AnUpdateAskedForDuringAReadReadsTheServerAgain()
        {
            var cache = new GatedCache();
            // Not awaited: this read holds "before the action" and waits at the gate.
            cache.UpdateAsync();
            await cache.Started.Task;
            cache.Source = "after the action";

            var refresh = cache.UpdateAsync();
            // One gate serves both reads, so opening it lets the older read and the new one
            // finish. The refresh ends only after a read that began after Source changed.
            cache.Gate.SetResult(true);
            await refresh;

            Assert.Equal("after the action", cache.Held);
        }

        [Fact]
        public void AQueuedWorkOrderAsksForItsActionOrKeepsTheFormsAndIsACopy()
        {
            var workOrder = new WorkOrderMobile { MasterID = 5, Name = "Pump", Action = WorkOrderActionEnum.SAVE_AND_ORDER };

            // Start and the customer message action set Start and Comment on the queued work
            // order, while None keeps its own SAVE_AND_ORDER. Renaming the original afterwards
            // leaves the queued Name as Pump.
            var start = new WorkOrderAction(workOrder, WorkOrderMobileAction.Start);
            var save = new WorkOrderAction(workOrder, WorkOrderMobileAction.None);
            var message = new WorkOrderAction(workOrder, WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToCustomer);
            workOrder.Name = "Changed after queueing";

            Assert.Equal(WorkOrderActionEnum.Start, start.Data.WorkOrderMobile.Action);
            Assert.Equal(WorkOrderActionEnum.SAVE_AND_ORDER, save.Data.WorkOrderMobile.Action);
            Assert.Equal(WorkOrderActionEnum.Comment, message.Data.WorkOrderMobile.Action);
            Assert.Equal("Pump", start.Data.WorkOrderMobile.Name);
        }
    }
}
