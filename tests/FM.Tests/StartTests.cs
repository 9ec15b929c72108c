using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Common.DependencyServices;
using Common.Models;
using FM.Common.Caching;
using FM.Service;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace FM.Tests
{
    /// <summary>Start and sign-in (jobs S1-S6): the app started through MainActivity on the stand-in host, against FMServer in-process.</summary>
    [Collection("WS")]
    public class StartTests : IDisposable
    {
        readonly FMServer.Server server = FMServer.Server.Start(0);
        readonly FMServer.VersionProxy proxy;
        FormsAppCompatActivity activity;

        public StartTests()
        {
            // As a run does with http_proxy: only the version file at App's fixed address goes to the stand-in.
            proxy = FMServer.VersionProxy.Start(0, server.State);
            HttpClient.DefaultProxy = new WebProxy(proxy.Url) { BypassProxyOnLocal = true };
            // The first start registers the platform services the stored login is kept with; each test starts logged out.
            Start().Execute("show");
            UserData.LogOut();
        }

        public void Dispose()
        {
            Stop();
            UserCache.LogOut();
            UserData.LogOut();
            proxy.Stop();
            server.Stop();
            foreach (var user in new[] { "7_anna@example.com", "7_bo@example.com" })
            {
                var folder = Path.Combine(DependencyServiceFactory.FileSystem.RootFolderPath, "Users", user);
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        /// <summary>A cold start: nothing of the last run is in memory, only what the app stored.</summary>
        TextScreen Start()
        {
            Stop();
            UserCache.LogOut();
            WS.S.Session = null;
            WS.EndPoint = null;
            activity = AndroidHost.Host.Launch();
            return activity.Screen;
        }

        void Stop()
        {
            if (activity != null)
                AndroidHost.Host.Stop(activity);
            activity = null;
        }

        string SignIn(TextScreen screen, string email, string password)
        {
            screen.Execute("type 1 " + email);
            screen.Execute("type 2 " + password);
            screen.Execute("type 3 " + server.Url);
            return screen.Execute("tap 4");
        }

        /// <summary>The screen once it shows the text (the app's calls to the server take their time).</summary>
        static string WaitFor(TextScreen screen, string text)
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

        // S1: a restart with the stored login goes straight to the tabs, even when the server cannot be reached.
        [Fact]
        public void StoredLoginStartsOnTheTabs()
        {
            SignIn(Start(), "anna@example.com", "anna123");
            WaitFor(activity.Screen, "tabs:");
            server.Stop();

            var shown = Start().Execute("show");

            Assert.Contains("tabs: 1 Work orders", shown);
            Assert.DoesNotContain("== Log in ==", shown);
        }

        // S2: a wrong password and no connection are told and keep the login page; the right one shows the user's tabs.
        [Fact]
        public void SignInRefusesAWrongPasswordAndShowsTheTabsOfTheUsersRights()
        {
            var screen = Start();
            Assert.Contains("== Log in ==", screen.Execute("show"));

            SignIn(screen, "anna@example.com", "wrong");
            var shown = WaitFor(screen, "Unknown user: Wrong password");
            Assert.Contains("== Log in ==", shown);
            screen.Execute("answer OK");
            screen.Execute("offline");
            Assert.Contains("No connection", SignIn(screen, "anna@example.com", "anna123"));
            screen.Execute("answer OK");
            screen.Execute("online");
            SignIn(screen, "anna@example.com", "anna123");

            shown = WaitFor(screen, "tabs:");
            Assert.Matches(@"tabs: 1 Work orders.* \| 2 Assets \| 3 Locations \| 4 More", shown);
            Assert.True(UserData.IsLoggedIn);
        }

        // S3: a stored login whose modules were all revoked starts on the login page, never on an empty tab bar.
        [Fact]
        public void StoredLoginWithoutModulesIsLoggedOut()
        {
            SignIn(Start(), "bo@example.com", "bo123");
            WaitFor(activity.Screen, "tabs:");
            server.State.Users.Single(u => u.Email == "bo@example.com").Modules.Clear();
            // The start's permission check stores the rights the server now gives.
            WaitFor(Start(), "tabs:");
            for (var i = 0; i < 100 && UserCache.Instance.Settings.ModuleCount > 0; i++)
                Thread.Sleep(100);

            var shown = Start().Execute("show");

            Assert.Contains("== Log in ==", shown);
            Assert.False(UserData.IsLoggedIn);
        }

        // S4: a password changed elsewhere logs the stored login out on the next start.
        [Fact]
        public void PasswordChangedElsewhereLogsOutOnTheNextStart()
        {
            SignIn(Start(), "anna@example.com", "anna123");
            WaitFor(activity.Screen, "tabs:");
            server.State.Users.Single(u => u.Email == "anna@example.com").Password = "changed";

            WaitFor(Start(), "== Log in ==");
            Assert.False(UserData.IsLoggedIn);
        }

        // S5: the tabs follow the user's modules, More always last; a tab is switched with its number.
        [Fact]
        public void TabsFollowTheUsersModules()
        {
            SignIn(Start(), "bo@example.com", "bo123");

            var shown = WaitFor(activity.Screen, "tabs:");
            Assert.Matches(@"tabs: 1 Work orders.* \* \| 2 More$", shown.Split('\n')[0].Trim());
            Assert.Matches(@"2 More \*", activity.Screen.Execute("tab 2"));
        }

        // S6: the work-order tab shows the inbox count, and a pull to refresh brings a new inbox item to it.
        [Fact]
        public void InboxCountIsTheWorkOrderTabsBadge()
        {
            SignIn(Start(), "anna@example.com", "anna123");
            WaitFor(activity.Screen, "1 Work orders (2)");
            server.State.WorkOrders.Single(w => w.MasterID == 1003).AssignedUserMasterID = 101;

            activity.Screen.Execute("refresh");

            WaitFor(activity.Screen, "1 Work orders (3)");
        }
    }
}
