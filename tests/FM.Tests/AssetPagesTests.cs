using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Common.Caching.Synchronization;
using Common.Utilities;
using FM.Assets.Caching;
using FM.Common.Caching;
using FM.Service;
using FMApp.Assets.Views;
using Xamarin.Forms;
using Xunit;

namespace FM.Tests
{
    /// <summary>The asset pages (outbox, related work orders, the 360-degree camera) and the More tab's offline pages, driven on the text screen against FMServer in-process.</summary>
    [Collection("WS")]
    public partial class AssetPagesTests : SignedInPageTests
    {
        public AssetPagesTests() : base("Assets")
        {
        }

        string Show(Func<Page> create)
        {
            // Made and pushed on the main thread, as a tap would, so neither the page's first update nor the
            // navigation races the screen.
            Page page = null;
            Device.BeginInvokeOnMainThread(() => navigation.PushAsync(page = create()));
            WaitFor(() => page != null && navigation.CurrentPage == page, "The page was not shown");
            return screen.Execute("show");
        }

        void WaitFor(Func<bool> condition, string what)
        {
            for (var i = 0; i < 100; i++)
            {
                if (condition())
                    return;
                Thread.Sleep(300);
            }
            throw new TimeoutException(what + "\n" + screen.Execute("show"));
        }

        // The More tab's page is internal to the app; the tab bar creates it, here it is made the same way.
        static Page NewMorePage() => (Page)Activator.CreateInstance(typeof(FMApp.Common.Views.RoomOfflinePage).Assembly.GetType("FMApp.Common.Views.MorePage"), true);

        // Job A13: the asset report's action sheet lists the upcoming work orders and the history, and a row opens its report.
        [Theory]
        [InlineData("Show upcoming work orders", "Repair pump", "WO-1005")]
        [InlineData("Show work order history", "Service pump", "WO-1010")]
        public void RelatedWorkOrdersOfAnAssetOpenTheirReport(string list, string row, string report)
        {
            server.State.WorkOrders.First(w => w.Name == row).ContactPersons.Add(new MobileContactPerson { Name = "Dorte Krog", Email = "dorte@example.com" });
            Show(() => new AssetReportPage(201, "Pump P-01"));
            WaitFor(() => screen.Execute("show").Contains("ReplyFab"), "The asset report did not load");
            var shown = screen.Execute("tap " + N(screen.Execute("show"), "ReplyFab"));
            shown = screen.Execute("tap " + N(shown, list));
            WaitFor(() => screen.Execute("show").Contains(row), "The work order is not listed");

            shown = screen.Execute("tap " + N(screen.Execute("show"), row));
            WaitFor(() => screen.Execute("show").Contains(report), "The work order report did not open");
            // The report opened from the list offers the work order's contact.
            WaitFor(() => (shown = screen.Execute("show")).Contains("] Contact"), "The report has no Contact button");
            Assert.Contains("== Contact ==", screen.Execute("tool " + Regex.Match(shown, @"\[(\d+)\] Contact").Groups[1].Value));
        }

        // Job A13 offline: with nothing read before, the list tells that the update failed, not that there are no work orders.
        [Fact]
        public void RelatedWorkOrdersReadOfflineTellTheFailure()
        {
            var asset = WS.S.GetAssetAsync(201).Result;
            screen.Execute("offline");
            Show(() => new AssetRelatedObjectsListPage(asset, AssetRelatedObjectsListType.History));

            WaitFor(() => screen.Execute("show").Contains("No data"), "The failure is not shown");
            Assert.DoesNotContain("No work orders", screen.Execute("show"));
        }

        // Job A14: an asset change made offline waits in the asset outbox (opened from the Assets tab) until a pull sends it.
        [Fact]
        public void OfflineAssetChangeWaitsInTheOutboxUntilAPullSendsIt()
        {
            UserCache.Instance.Config.LastUsedBuildingMasterID = 1;
            var asset = WS.S.GetAssetAsync(203).Result;
            asset.Name = "Ventilation unit V-01b";
            screen.Execute("offline");
            Outbox<AssetAction>.Instance.AddAction(new AssetAction(asset));
            Outbox<AssetAction>.Instance.Fire(false);

            Show(() => new AssetMainPage());
            WaitFor(() => screen.Execute("show").Contains("Outbox"), "The Assets tab did not show");
            var shown = screen.Execute("tap " + N(screen.Execute("show"), "\"Outbox\""));
            Assert.Contains("Ventilation unit V-01b", shown);
            screen.Execute("online");
            screen.Execute("refresh");

            WaitFor(() => server.State.AssetOf(203).Name == "Ventilation unit V-01b", "The change was not sent");
            WaitFor(() => screen.Execute("show").Contains("The outbox is empty"), "The outbox page still lists the change");
        }

        // Job M4 offline: every step of the download hears its cache's update end, so the download ends in its failure alert.
        [Fact]
        public void PreparingWorkOrdersOfflineEndsInTheFailureAlert()
        {
            var shown = Show(NewMorePage);
            screen.Execute("offline");
            screen.Execute("tap " + N(shown, "Fetch PM for offline use"));
            screen.Execute("answer Download");

            WaitFor(() => screen.Execute("show").Contains("The download failed. Check the connection and try again."), "The download did not end");
        }

        // Job M5: the rooms of a ticked estate are fetched and kept for offline use; estates that failed to load load on a pull.
        [Fact]
        public void FetchingRoomsOfAnEstateKeepsThemOffline()
        {
            var rooms = FM.Rooms.Caching.RoomReportCache.Instance;
            Assert.Null(rooms.GetRoom(21));
            var shown = Show(NewMorePage);
            screen.Execute("offline");
            screen.Execute("tap " + N(shown, "Fetch rooms for offline use"));
            WaitFor(() => screen.Execute("show").Contains("No data"), "The failed update is not shown");
            screen.Execute("online");
            screen.Execute("refresh");
            WaitFor(() => screen.Execute("show").Contains("Harbour Estate: off"), "The estates are not listed");
            screen.Execute("tap " + N(screen.Execute("show"), "Harbour Estate"));
            screen.Execute("tool 2");

            WaitFor(() => screen.Execute("show").Contains("now available offline"), "The download did not finish");
            screen.Execute("tap " + N(screen.Execute("show"), "[OK]"));
            Assert.NotNull(rooms.GetRoom(21));
        }

        // Job M5: a page of rooms that fails to load ends the download with its failure.
        [Fact]
        public void FetchingRoomsEndsInTheFailureWhenAPageFails()
        {
            var shown = Show(NewMorePage);
            screen.Execute("tap " + N(shown, "Fetch rooms for offline use"));
            WaitFor(() => screen.Execute("show").Contains("Harbour Estate: off"), "The estates are not listed");
            screen.Execute("tap " + N(screen.Execute("show"), "Harbour Estate"));
            screen.Execute("offline");
            screen.Execute("tool 2");

            WaitFor(() => screen.Execute("show").Contains("Download failed"), "The download did not end");
            screen.Execute("tap " + N(screen.Execute("show"), "[Cancel]"));
            WaitFor(() => !screen.Execute("show").Contains("Download failed"), "The popup did not close");
        }

        // Job M4: after the offline download the reports of the offline folders' work orders are kept.
        [Fact]
        public void PreparingWorkOrdersForOfflineKeepsTheirReports()
        {
            var shown = Show(NewMorePage);
            Assert.Contains("The download can take a while", screen.Execute("tap " + N(shown, "Fetch PM for offline use")));
            screen.Execute("answer Download");
            WaitFor(() => screen.Execute("show").Contains("The work orders are now available offline."), "The download did not complete");
            shown = screen.Execute("answer OK");
            Assert.Contains("Fetch PM for offline use", shown);

            var reports = UserCache.Instance.PMReportCache;
            reports.MasterID = 1001;
            reports.ObjectType = CalbedexFmObjectTypeEnum.WorkOrder;
            Assert.Equal("Leaking tap", reports.WorkOrderMobile?.Name);
        }

        // Jobs A17, A15: the camera page shows the camera's preview; a capture the camera does not finish ends in the
        // camera error; a 360-degree photo taken with the camera fills the image registration, which is sent with it.
        [Fact]
        public void A360PhotoFromTheCameraIsSentWithTheRegistration()
        {
            var camera = FMServer.OscCamera.Start(0);
            Environment.SetEnvironmentVariable("FM_CAMERA", new Uri(camera.Url).Authority);
            try
            {
                var shown = Show(() => new AddImageRegistrationPage(new FMApp.Assets.ViewModels.AddImageRegistrationViewModel(11, 1, 21, new Calbedex.Shared.Geometry2D.Double2(300, 300))));
                screen.Execute("tap " + N(shown, "Take 360 photo"));
                WaitFor(() => screen.Execute("show").Contains("CameraShutter"), "The camera page did not open");
                screen.Execute("tap " + N(screen.Execute("show"), "ContentView") + " 100 100");
                WaitFor(() => !screen.Execute("show").Contains("Loading preview.."), "The preview did not load");
                camera.ProcessingPolls = int.MaxValue;
                screen.Execute("tap " + N(screen.Execute("show"), "CameraShutter"));
                WaitFor(() => screen.Execute("show").Contains("Error on the camera"), "The unfinished capture did not fail");
                screen.Execute("answer OK");
                camera.ProcessingPolls = 1;
                WaitFor(() => screen.Execute("show").Contains("Take 360 photo"), "The camera page did not close");
                screen.Execute("tap " + N(screen.Execute("show"), "Take 360 photo"));
                WaitFor(() => screen.Execute("show").Contains("CameraShutter"), "The camera page did not open again");
                screen.Execute("tap " + N(screen.Execute("show"), "CameraShutter"));
                WaitFor(() => screen.Execute("show").Contains("Trash"), "The photo did not reach the registration");
                shown = screen.Execute("type " + N(screen.Execute("show"), "entry (Name)") + " Plant room");
                screen.Execute("tool 1");
                screen.Execute("answer OK");

                WaitFor(() => server.State.ImageRegistrations.Any(r => r.Name == "Plant room"), "The registration was not sent");
                var registration = server.State.ImageRegistrations.Single(r => r.Name == "Plant room");
                Assert.True(registration.Is3D);
                Assert.Equal(FMServer.OscCamera.BlankJpeg(camera.Width, camera.Height), registration.Photo);
                Assert.Single(camera.Pictures);
            }
            finally
            {
                camera.Stop();
                Environment.SetEnvironmentVariable("FM_CAMERA", null);
            }
        }

        // Job A17, error path: with the camera out of reach, or with one that does not tell its client version (asked in
        // a new session and again in the next one), the app offers the phone's Wi-Fi settings.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CameraOutOfReachOffersTheWifiSettings(bool outOfReach)
        {
            var camera = FMServer.OscCamera.Start(0);
            camera.ReportsClientVersion = false;
            if (outOfReach)
                camera.Stop();
            Environment.SetEnvironmentVariable("FM_CAMERA", new Uri(camera.Url).Authority);
            try
            {
                var shown = Show(() => new AddImageRegistrationPage(new FMApp.Assets.ViewModels.AddImageRegistrationViewModel(11, 1, 21, new Calbedex.Shared.Geometry2D.Double2(300, 300))));
                for (var i = 0; i < (outOfReach ? 1 : 2); i++)
                {
                    if (i > 0)
                        screen.Execute("answer Close");
                    screen.Execute("tap " + N(shown, "Take 360 photo"));
                    WaitFor(() => screen.Execute("show").Contains("Could not connect"), "No alert");
                }
                shown = screen.Execute("answer Go to WiFi-settings");

                Assert.Contains("(opened intent:#Intent;action=android.settings.WIFI_SETTINGS;end)", shown);
            }
            finally
            {
                camera.Stop();
                Environment.SetEnvironmentVariable("FM_CAMERA", null);
            }
        }

        // Jobs A1, A4, A5, A6: the Assets tab lists the stored building's folders; a folder lists its assets, searchable, and a row opens the report.
        [Fact]
        public void AssetTabFolderListAndReport()
        {
            UserCache.Instance.Config.LastUsedBuildingMasterID = 1;
            Show(() => new AssetMainPage());
            WaitFor(() => screen.Execute("show").Contains("Pumps"), "The asset folders are not listed");
            var shown = screen.Execute("show");
            Assert.Contains("Main Office", shown);
            Assert.DoesNotContain("Ventilation units", shown);

            shown = screen.Execute("tap " + N(shown, "Pumps"));
            WaitFor(() => screen.Execute("show").Contains("Pump P-01"), "The folder's assets are not listed");
            shown = screen.Execute("type " + N(screen.Execute("show"), "search") + " meter");
            Assert.DoesNotContain("Pump P-01", shown);
            shown = screen.Execute("type " + N(shown, "search") + " P-01");
            screen.Execute("tap " + N(shown, "row Pump P-01"));
            WaitFor(() => screen.Execute("show").Contains("SN-1001"), "The asset report did not open");
        }

        // Job A11: a reading added from the meter's report reaches the server.
        [Fact]
        public void ReadingFromTheMeterReportReachesTheServer()
        {
            Show(() => new AssetReportPage(202, "Main electricity meter"));
            WaitFor(() => screen.Execute("show").Contains("ReplyFab"), "The meter report did not load");
            var shown = screen.Execute("tap " + N(screen.Execute("show"), "ReplyFab"));
            shown = screen.Execute("tap " + N(shown, "Add reading"));
            WaitFor(() => screen.Execute("show").Contains("entry (Reading value)"), "The reading form did not open");
            screen.Execute("type " + N(screen.Execute("show"), "entry (Reading value)") + " 12500");
            // Twelve hours from now: a time the form does not start with, so the pick changes it.
            var time = new TimeSpan((DateTime.Now.Hour + 12) % 24, 15, 0);
            screen.Execute("pick " + N(screen.Execute("show"), "time ") + " " + time.ToString(@"hh\:mm"));
            screen.Execute("tool 1");

            WaitFor(() => server.State.Measurements.Any(m => m.MeasurementValue == 12500), "The reading was not sent");
            Assert.Equal(time, server.State.Measurements.Single(m => m.MeasurementValue == 12500).MeasurementDate.TimeOfDay);
        }

        // Jobs A8, P1: editing an asset, with a product picked from the product list, reaches the server.
        [Fact]
        public void EditedAssetWithAPickedProductReachesTheServer()
        {
            Show(() => new AssetReportPage(201, "Pump P-01"));
            WaitFor(() => screen.Execute("show").Contains("SN-1001"), "The asset report did not load");
            screen.Execute("tool 1");
            WaitFor(() => screen.Execute("show").Contains("Product name"), "The editor did not open");
            var shown = screen.Execute("type " + N(screen.Execute("show"), "entry (Asset name)") + " Pump P-01 east");
            shown = screen.Execute("tap " + N(shown, "Product name"));
            // The search starts with the classification's name ("31 Pumps"), which no product title holds.
            Assert.Contains("search (Search): \"31 Pumps\"", shown);
            screen.Execute("type " + N(shown, "search"));
            WaitFor(() => screen.Execute("show").Contains("Circulation pump CP-60"), "The products are not listed");
            screen.Execute("tap " + N(screen.Execute("show"), "row Circulation pump CP-60"));
            WaitFor(() => screen.Execute("show").Contains("Edit asset"), "The product list did not close");
            screen.Execute("tool 1");

            WaitFor(() => server.State.AssetOf(201).Name == "Pump P-01 east", "The change was not sent");
            Assert.Equal(92, server.State.AssetOf(201).ProductMasterID);
        }

        // Job A9: a confirmed delete from the editor removes the asset on the server.
        [Fact]
        public void DeletedAssetLeavesTheServer()
        {
            Show(() => new AssetReportPage(203, "Ventilation unit V-01"));
            WaitFor(() => screen.Execute("show").Contains("Edit"), "The asset report did not load");
            screen.Execute("tool 1");
            WaitFor(() => screen.Execute("show").Contains("Delete"), "The editor did not open");
            var shown = screen.Execute("tool 2");
            Assert.Contains("Delete asset?", shown);
            screen.Execute("answer " + Regex.Match(shown, @"\[(Delete|Yes|OK)\]").Groups[1].Value);

            WaitFor(() => server.State.Assets.All(a => a.MasterID != 203), "The asset was not deleted");
        }

        // Job A16: after a failed capture the camera page's shutter still puts a flat photo in the image registration.
        [Fact]
        public void FlatPhotoFromTheCameraPageFillsTheRegistration()
        {
            var shown = Show(() => new AddImageRegistrationPage(new FMApp.Assets.ViewModels.AddImageRegistrationViewModel(11, 1, 21, new Calbedex.Shared.Geometry2D.Double2(300, 300))));
            Assert.DoesNotContain("Trash", shown);
            screen.Execute("tap " + N(shown, "Take photo"));
            // The platform's camera reports a failed capture as no photo.
            navigation.Navigation.ModalStack.Last().FindByName<global::Common.Controls.CameraPreview>("CameraView").OnPhotoTaken(null);
            shown = screen.Execute("show");
            Assert.DoesNotContain("(disabled)", shown);
            screen.Execute("tap " + N(shown, "CameraShutter"));

            WaitFor(() => screen.Execute("show").Contains("Trash"), "The photo did not reach the registration");
        }

        // The More tab's page shows its view model's title.
        [Fact]
        public void MorePageShowsItsTitle()
        {
            Assert.Contains("== More ==", Show(NewMorePage));
        }

        // Jobs M1, M2: Help opens the support site, About tells the app version.
        [Fact]
        public void HelpOpensTheSupportSiteAndAboutTellsTheVersion()
        {
            var shown = Show(NewMorePage);
            Assert.Contains("(opened http://support.example/fm-manualer/)", screen.Execute("tap " + N(shown, "Help")));
            Assert.Contains("App version: " + VersionCheck.AppVersion, screen.Execute("tap " + N(shown, "About")));
            screen.Execute("answer OK");
        }
    }
}
