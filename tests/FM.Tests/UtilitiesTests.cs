/*
 * Checks the outbox queue, the version check, the app rater and stored user data. TestAction sends
 * according to a static Outcome table and records deliveries in Delivered, so a test chooses which
 * action succeeds, fails or finds no connection. NewOutbox clears both and queues named actions in
 * a file of its own. A new Outbox on the same file plays the part of a restart and shows what was
 * persisted. The rater and user-data tests store through the Android AppSettings registered by
 * UseDeviceSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Common.Caching.Synchronization;
using Common.DependencyServices;
using Common.Models;
using Common.Utilities;
using FMApp.Common.Models;
using Xamarin.Forms;
using Xunit;

namespace FM.Tests
{
    public class UtilitiesTests
    {
        /// <summary>An outbox action whose send succeeds, fails or finds no connection, as Outcome says.</summary>
        public class TestAction : OutboxAction
        {
            /// <summary>
            /// Static, so shared by all actions and tests of this class; NewOutbox clears it before
            /// each run. A name missing from it sends successfully, as does any value other than
            /// offline or fail.
            /// </summary>
            public static readonly Dictionary<string, string> Outcome = new Dictionary<string, string>();
            public static readonly List<string> Delivered = new List<string>();

            public string Name { get; set; }
            public int ObjectID { get; set; }

            public override int MasterID => ObjectID;
            public override string Description => Name;

            /// <summary>
            /// HttpRequestException is the no-connection case and InvalidOperationException a
            /// rejected send. The tests show the outbox stopping on the first and carrying on past
            /// the second.
            /// </summary>
            public override Task SendAsync()
            {
                Outcome.TryGetValue(Name, out var outcome);
                if (outcome == "offline")
                    throw new HttpRequestException("Connection refused");
                if (outcome == "fail")
                    throw new InvalidOperationException("rejected");
                Delivered.Add(Name);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// A new directory for each call under the temp path, so no test reads another's outbox
        /// file.
        /// </summary>
        static string NewOutboxFile() => Path.Combine(Path.GetTempPath(), "fm-tests-" + Guid.NewGuid().ToString("N"), Outbox<TestAction>.FileName);

        static Outbox<TestAction> NewOutbox(string file, params string[] names)
        {
            TestAction.Outcome.Clear();
            TestAction.Delivered.Clear();
            var outbox = new Outbox<TestAction>(file);
            for (var i = 0; i < names.Length; i++)
                outbox.AddAction(new TestAction { Name = names[i], ObjectID = i + 1 });
            return outbox;
        }

        [Fact]
        public void OutboxSendsInOrderKeepsAFailedActionForTheNextFireAndSurvivesARestart()
        {
            var file = NewOutboxFile();
            var outbox = NewOutbox(file, "a", "b", "c");
            var failed = new List<string>();
            var sent = new List<string>();
            outbox.Failed += (s, a) => failed.Add(a.Name);
            outbox.Sent += (s, a) => sent.Add(a.Name);
            TestAction.Outcome["b"] = "fail";

            // b fails, but c after it is still sent; b stays queued with its error.
            outbox.Fire(true);

            Assert.Equal(new[] { "a", "c" }, TestAction.Delivered);
            Assert.Equal(new[] { "a", "c" }, sent);
            Assert.Equal(new[] { "b" }, failed);
            // A new Outbox on the same file reads back only b, with the message of its failed
            // send.
            var restarted = new Outbox<TestAction>(file).GetAllActions().Single();
            Assert.Equal("b", restarted.Name);
            Assert.Equal("rejected", restarted.LastError);
            Assert.True(outbox.ContainsAction(2));

            TestAction.Outcome["b"] = "ok";
            // On the next fire b goes through, and the outbox is empty both in memory and on file.
            outbox.Fire(true);
            Assert.Equal(new[] { "a", "c", "b" }, TestAction.Delivered);
            Assert.Equal(0, outbox.GetAllActionsCount());
            Assert.Empty(new Outbox<TestAction>(file).GetAllActions());
        }

        [Fact]
        public void OutboxStopsWithoutAConnectionAndKeepsEveryActionInOrder()
        {
            var file = NewOutboxFile();
            var outbox = NewOutbox(file, "a", "b", "c");
            var noInternet = 0;
            outbox.NoInternet += (s, e) => noInternet++;
            TestAction.Outcome["b"] = "offline";

            // The connection failure stops the fire: c is not tried, and both b and c stay queued
            // in order.
            outbox.Fire(true);

            Assert.Equal(new[] { "a" }, TestAction.Delivered);
            Assert.Equal(1, noInternet);
            Assert.Equal(new[] { "b", "c" }, new Outbox<TestAction>(file).GetAllActions().Select(a => a.Name));
        }

        [Theory]
        [InlineData("<versions><android>2.1.0</android><ios>9.0</ios></versions>", "2.0.5", true)]
        [InlineData("<versions><android>2.1.0</android></versions>", "2.1.0", false)]
        [InlineData("<versions><ios>9.0</ios></versions>", "2.0.5", false)]
        [InlineData("not a version file", "2.0.5", false)]
        public void VersionCheckAsksForAnUpdateOnlyWhenTheFileRequiresAHigherVersion(string file, string running, bool required)
        {
            // Only the entry for the running platform counts; a missing entry or an unreadable
            // file never requires an update.
            Assert.Equal(required, VersionCheck.IsUpdateRequired(file, Device.Android, Version.Parse(running)));
        }

        static void UseDeviceSettings()
        {
            Forms.Init(null, null);
            // The rater and user data read and write through this IAppSettings implementation.
            DependencyService.Register<IAppSettings, global::Common.Droid.DependencyServices.AppSettings>();
        }

        static FMAppRater NewRater()
        {
            // Clearing the stored rater data gives each new rater a zero start.
            DependencyServiceFactory.AppSettings.SetString("app_rater_" + nameof(FMAppRaterData), null);
            return new FMAppRater();
        }

        [Fact]
        public void RaterAsksOnceWhenTheScoreReachesFiftyButNotSoonAfterACrash()
        {
            UseDeviceSettings();
            var rater = NewRater();
            for (var i = 0; i < 30; i++)
                rater.ReportOpened();
            for (var i = 0; i < 29; i++)
                rater.ReportActionTaken();
            // 30 opens and 29 actions stay below the threshold; the work order created next
            // reaches it.
            Assert.False(rater.ShouldShowRatingPopup());

            rater.WorkOrderCreated();
            Assert.True(rater.ShouldShowRatingPopup());
            // The popup is offered once: asking again, or asking a new rater that reads the stored
            // data, returns false.
            Assert.False(rater.ShouldShowRatingPopup());
            Assert.False(new FMAppRater().ShouldShowRatingPopup());

            rater = NewRater();
            for (var i = 0; i < 50; i++)
                rater.ReportActionTaken();
            // A crash just after reaching the score holds the popup back.
            rater.AppCrashed();
            Assert.False(rater.ShouldShowRatingPopup());
            // Clears the stored data again so later tests start from zero.
            NewRater();
        }

        [Fact]
        public void UserDataSurvivesAReloadAndLogOutClearsIt()
        {
            UseDeviceSettings();
            UserData.Email = "anna@example.com";
            UserData.CustomerID = "42";
            UserData.DisplayedName = "Anna";
            UserData.EndPoint = "http://127.0.0.1:5080/";
            UserData.IsLoggedIn = true;
            UserData.Save();
            // Wipes the in-memory values so that only LoadSettings can bring them back.
            UserData.Email = UserData.CustomerID = UserData.EndPoint = null;
            UserData.IsLoggedIn = false;

            UserData.LoadSettings();
            Assert.True(UserData.IsLoggedIn);
            Assert.Equal(("anna@example.com", "42", "Anna", "http://127.0.0.1:5080/"), (UserData.Email, UserData.CustomerID, UserData.DisplayedName, UserData.EndPoint));

            UserData.LogOut();
            // This stale in-memory value is replaced on load, which shows that LogOut cleared what
            // was stored.
            UserData.Email = "stale";
            UserData.LoadSettings();
            Assert.False(UserData.IsLoggedIn);
            Assert.Null(UserData.Email);
        }
    }
}
