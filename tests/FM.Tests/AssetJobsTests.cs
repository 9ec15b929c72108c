using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Common.Droid.Utils;
using Common.Models;
using Common.Utilities;
using FM.Common.Caching;
using FM.Service;
using FMApp.Assets.Views;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace FM.Tests
{
    /// <summary>Asset jobs A2, A3, A7, A12, on the same setup.</summary>
    public partial class AssetPagesTests
    {
        void ShowAssetsOfMainOffice()
        {
            // Set before Show so the page opens on building 1; the wait below relies on that
            // building's folders including Pumps.
            UserCache.Instance.Config.LastUsedBuildingMasterID = 1;
            Show(() => new AssetMainPage());
            WaitFor(() => screen.Execute("show").Contains("Pumps"), "The asset folders are not listed");
        }

        // Job A2: a building picked in the building filter lists that building's asset folders and is kept.
        [Fact]
        public void BuildingFilterListsThePickedBuildingsAssets()
        {
            ShowAssetsOfMainOffice();
            screen.Execute("tap " + N(screen.Execute("show"), "AssetFilterRow"));
            WaitFor(() => screen.Execute("show").Contains("View as list"), "The building picker did not open");
            // Presses the picker's first toolbar item; the building rows appear only after it,
            // which is why the wait for "View as list" comes first.
            screen.Execute("tool 1");
            WaitFor(() => screen.Execute("show").Contains("row Warehouse"), "The buildings are not listed");
            screen.Execute("tap " + N(screen.Execute("show"), "row Warehouse"));

            WaitFor(() => screen.Execute("show").Contains("Ventilation units"), "The Warehouse's assets are not listed");
            var shown = screen.Execute("show");
            Assert.Contains("Dock Road 7, 8200 Aarhus", shown);
            Assert.DoesNotContain("Pumps", shown);
            // The pick is kept by storing it as the last used building; Warehouse is building 2,
            // which the server's record for asset 203 confirms.
            Assert.Equal(2, UserCache.Instance.Config.LastUsedBuildingMasterID);
            Assert.Equal(2, server.State.AssetOf(203).RelatedBuildingMasterID);
        }

        // Job A3: a room picked in the room filter narrows the folders to that room's assets; the filter opens again on that room's floor.
        [Fact]
        public void RoomFilterNarrowsTheFoldersToTheRoom()
        {
            // Unlike the other jobs in this class, this one sets UserData.CustomerID to the test's
            // customer before the page opens.
            UserData.CustomerID = customerID;
            ShowAssetsOfMainOffice();
            // More than one AssetFilterRow is listed, so the regex takes the number of the row
            // whose next line reads "Room"; for "5. AssetFilterRow" followed by a line with
            // "Room", it taps 5.
            screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"(\d+)\. AssetFilterRow[^\n]*\n[^\n]*""Room""").Groups[1].Value);
            screen.Execute("tap " + N(screen.Execute("show"), "Ground floor"));
            WaitFor(() => screen.Execute("show").Contains("1.02 Kitchen"), "The rooms are not listed");
            screen.Execute("tap " + N(screen.Execute("show"), "1.02 Kitchen"));

            WaitFor(() => screen.Execute("show").Contains("Energy meters"), "The room's assets are not listed");
            Assert.DoesNotContain("Pumps", screen.Execute("show"));
            // Checks the server data the wait above depends on: asset 202 belongs to room 22.
            Assert.Equal(22, server.State.AssetOf(202).RelatedRoomMasterID);

            // With floor 12 as the last used floor, reopening the room filter must list the
            // kitchen's floor directly, without 2.01 Meeting room.
            UserCache.Instance.Config.LastUsedFloorMasterID = 12;
            screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"(\d+)\. AssetFilterRow[^\n]*\n[^\n]*""Room""").Groups[1].Value);
            WaitFor(() => screen.Execute("show").Contains("1.02 Kitchen"), "The chosen room's floor is not listed");
            Assert.DoesNotContain("2.01 Meeting room", screen.Execute("show"));
        }

        // Job A12: a work order added from an asset's report is placed on the asset and reaches the server.
        [Fact]
        public void WorkOrderFromTheAssetReportReachesTheServer()
        {
            Show(() => new AssetReportPage(201, "Pump P-01"));
            WaitFor(() => screen.Execute("show").Contains("ReplyFab"), "The asset report did not load");
            // The tap's own result is the screen after the tap, so the menu it opens is read from
            // it rather than from a new show.
            var shown = screen.Execute("tap " + N(screen.Execute("show"), "ReplyFab"));
            screen.Execute("tap " + N(shown, "Add work order"));
            WaitFor(() => screen.Execute("show").Contains("Pump P-01 (Pumps)"), "The work order form did not open on the asset");
            screen.Execute("type " + N(screen.Execute("show"), "entry (Work order title)") + " Check pump seal");
            screen.Execute("type " + N(screen.Execute("show"), "entry (Duration)") + " 2");
            screen.Execute("tap " + N(screen.Execute("show"), "\"Section\""));
            WaitFor(() => screen.Execute("show").Contains("row Operations"), "The sections are not listed");
            screen.Execute("tap " + N(screen.Execute("show"), "row Operations"));
            WaitFor(() => screen.Execute("show").Contains("Responsible"), "The section list did not close");
            // The due date is seven days from today, in the yyyy-MM-dd form the pick command is
            // given.
            screen.Execute("pick " + N(screen.Execute("show"), "date ") + " " + DateTime.Today.AddDays(7).ToString("yyyy-MM-dd"));
            // The first toolbar item saves the form; success is then judged only by the order
            // reaching the server.
            screen.Execute("tool 1");

            WaitFor(() => server.State.WorkOrders.Any(w => w.Name == "Check pump seal"), "The work order was not sent");
            var order = server.State.WorkOrders.Single(w => w.Name == "Check pump seal");
            // Both the building part and the room are taken from asset 201, not entered in the
            // form.
            Assert.Equal(201, order.RelatedBuildingPartMasterID);
            Assert.Equal(21, order.RelatedRoomMasterID);
        }

        /// <summary>Picks one of the technical installations' classifications in the asset form.</summary>
        void Classify(string name)
        {
            screen.Execute("tap " + N(screen.Execute("show"), "Classification *"));
            WaitFor(() => screen.Execute("show").Contains("row Technical installations"), "The classifications are not listed");
            // The classification tree opens only below this top-level row, so the named row can be
            // tapped only after the wait that follows.
            screen.Execute("tap " + N(screen.Execute("show"), "row Technical installations"));
            WaitFor(() => screen.Execute("show").Contains("row " + name), "The classification tree did not open");
            screen.Execute("tap " + N(screen.Execute("show"), "row " + name));
        }

        // Job A10: a meter's classification adds the meter fields; the unit and the building are picked from their lists.
        [Fact]
        public void MeterUnitAndBuildingArePickedForANewAsset()
        {
            var asset = RpcUtilities.GetNewAsset();
            // Building 1 is set before the form is built; the test then replaces it with Warehouse
            // through the picker.
            asset.RelatedBuildingMasterID = 1;
            Show(() => new AddAssetPage(asset, true));
            Classify("Energy meters");
            WaitFor(() => screen.Execute("show").Contains("Unit *"), "The meter fields did not appear");

            screen.Execute("tap " + N(screen.Execute("show"), "Unit *"));
            screen.Execute("tap " + N(screen.Execute("show"), "row kWh"));
            // The form's title showing again means the unit list has closed and the form is back
            // on screen.
            WaitFor(() => screen.Execute("show").Contains("== Create asset =="), "The unit list did not close");
            screen.Execute("tap " + N(screen.Execute("show"), "\"Building\""));
            WaitFor(() => screen.Execute("show").Contains("View as list"), "The building picker did not open");
            screen.Execute("tool 1");
            WaitFor(() => screen.Execute("show").Contains("row Warehouse"), "The buildings are not listed");
            screen.Execute("tap " + N(screen.Execute("show"), "row Warehouse"));

            WaitFor(() => screen.Execute("show").Contains("== Create asset =="), "The building picker did not close");
            var shown = screen.Execute("show");
            // The value must sit on the line right after its label, for example "Unit *" followed
            // by 12. "kWh".
            Assert.Matches(@"""Unit \*""\n\s*\d+\. ""kWh""", shown);
            Assert.Matches(@"""Building""\n\s*\d+\. ""Warehouse", shown);
        }

        // Job A10: the form opens for a classification with a warranty but no products, and for an asset with
        // disciplines before the asset hierarchy is read.
        [Fact]
        public void FormOpensForAWarrantyWithoutProductsAndBeforeTheHierarchy()
        {
            var asset = RpcUtilities.GetNewAsset();
            asset.ClassificationMasterID = 76;
            // Show returns the screen text, so the form as first drawn is checked without a
            // separate show.
            Assert.Contains("# Warranty", Show(() => new AddAssetPage(asset, true)));
            // Clearing the hierarchy cache makes the second form open before the asset hierarchy
            // has been read again, while discipline 62 requires the Disciplines field.
            UserCache.Instance.AssetHierarchyCache.Clear();
            asset.DisciplineMasterIDs.Add(62);
            Assert.Contains("Disciplines *", Show(() => new AddAssetPage(asset, true)));
        }

        // Job A10: a map position set or cleared marks the asset's placement as changed.
        [Fact]
        public void MapPositionSetOrClearedChangesThePlacement()
        {
            var asset = RpcUtilities.GetNewAsset();
            // The view model is built directly, with no page, so only its PlacementChanged flag is
            // checked.
            var viewModel = new FMApp.Assets.ViewModels.AddAssetViewModel(asset, true);
            viewModel.MapPosition = new Calbedex.Shared.Geometry2D.Double2(56.15, 10.21);
            Assert.True(viewModel.Asset.PlacementChanged);
            viewModel = new FMApp.Assets.ViewModels.AddAssetViewModel(viewModel.Asset, false);
            // The flag is reset on a fresh view model so that clearing the position is shown to
            // set it by itself, apart from the earlier set.
            viewModel.Asset.PlacementChanged = false;
            viewModel.MapPosition = null;
            Assert.True(viewModel.Asset.PlacementChanged);
        }

        // Job P2: the product picker of a new asset starts searching for its classification ("31 Pumps"); opened offline
        // with nothing held it offers Update, which lists that classification's products, and offline they stay listed.
        [Fact]
        public void ProductPickerOfANewAssetListsTheClassificationsProducts()
        {
            Show(() => new AddAssetPage(RpcUtilities.GetNewAsset(), true));
            Classify("Pumps");
            WaitFor(() => screen.Execute("show").Contains("Product name"), "The product field did not appear");
            // Going offline before opening the picker leaves it with nothing held, which is when
            // it offers Update; the device is back online before Update is tapped so the read can
            // reach the server.
            screen.Execute("offline");
            screen.Execute("tap " + N(screen.Execute("show"), "Product name"));
            WaitFor(() => screen.Execute("show").Contains("[Update]"), "The empty picker offers no Update");
            screen.Execute("online");
            screen.Execute("tap " + N(screen.Execute("show"), "[Update]"));

            WaitFor(() => screen.Execute("show").Contains("Circulation pump CP-40"), "The pumps are not listed");
            Assert.DoesNotContain("Air handling unit", screen.Execute("show"));
            screen.Execute("back");
            // Reopening the picker offline shows whether the products read before were kept.
            screen.Execute("offline");
            screen.Execute("tap " + N(screen.Execute("show"), "Product name"));
            WaitFor(() => screen.Execute("show").Contains("Circulation pump CP-40"), "The pumps read before are not listed offline");
        }

        // Job A7: an asset added from the Assets tab's button, with a classification and a discipline, reaches the server.
        [Fact]
        public void NewAssetFromTheAssetsTabReachesTheServer()
        {
            ShowAssetsOfMainOffice();
            screen.Execute("tap " + N(screen.Execute("show"), "[image ComposeFAB.png]"));
            WaitFor(() => screen.Execute("show").Contains("== Create asset =="), "The asset form did not open");
            screen.Execute("type " + N(screen.Execute("show"), "entry (Asset name)") + " Pump P-02");
            Classify("Pumps");
            WaitFor(() => screen.Execute("show").Contains("== Create asset =="), "The classification list did not close");
            screen.Execute("tap " + N(screen.Execute("show"), "Disciplines *"));
            WaitFor(() => screen.Execute("show").Contains("Plumbing"), "The disciplines are not listed");
            // The regex takes the number of the switch on the line after the "Plumbing" label; for
            // "Plumbing" then 9. switch, it taps 9.
            screen.Execute("tap " + Regex.Match(screen.Execute("show"), @"""Plumbing""\n\s*(\d+)\. switch").Groups[1].Value);
            // The first toolbar item confirms the discipline list here; the second time, at the
            // end of the form, it saves the asset.
            screen.Execute("tool 1");
            WaitFor(() => screen.Execute("show").Contains("== Create asset =="), "The discipline list did not close");
            screen.Execute("type " + N(screen.Execute("show"), "entry (Serial number *)") + " SN-2002");
            screen.Execute("tool 1");

            WaitFor(() => server.State.Assets.Any(a => a.Name == "Pump P-02"), "The asset was not sent");
            var asset = server.State.Assets.Single(a => a.Name == "Pump P-02");
            // 72 is the Pumps classification picked above; building 1 comes from the Assets tab
            // the form was opened from.
            Assert.Equal(72, asset.ClassificationMasterID);
            Assert.Equal(1, asset.RelatedBuildingMasterID);
        }
    }

    /// <summary>Job M6 on the app started through MainActivity on the stand-in host.</summary>
    [Collection("WS")]
    public class AssetJobsLogOutTests : IDisposable
    {
        readonly FMServer.Server server = FMServer.Server.Start(0);
        readonly FMServer.VersionProxy proxy;
        FormsAppCompatActivity activity;

        public AssetJobsLogOutTests()
        {
            // As StartTests: the version file goes to the stand-in; a first start registers the platform services.
            proxy = FMServer.VersionProxy.Start(0, server.State);
            System.Net.Http.HttpClient.DefaultProxy = new System.Net.WebProxy(proxy.Url) { BypassProxyOnLocal = true };
            // A first launch registers the platform services; logging out afterwards makes every
            // test begin on the login page.
            Launch().Execute("show");
            UserData.LogOut();
        }

        /// <summary>
        /// Stops any running activity and clears the cached user, session and endpoint so the new
        /// launch starts without a login.
        /// </summary>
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

        public void Dispose()
        {
            if (activity != null)
                AndroidHost.Host.Stop(activity);
            UserCache.LogOut();
            UserData.LogOut();
            proxy.Stop();
            server.Stop();
            // Removes the test user's folder under the app's root so that the next test does not
            // find data from this one.
            var folder = Path.Combine(global::Common.DependencyServices.DependencyServiceFactory.FileSystem.RootFolderPath, "Users", "7_anna@example.com");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, about ten seconds, then asserts on the last screen so
        /// that a failure shows what was displayed.
        /// </summary>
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

        /// <summary>Signs Anna in from the login page and opens the More tab.</summary>
        TextScreen MoreTab()
        {
            var screen = Launch();
            WaitFor(screen, "== Log in ==");
            screen.Execute("type 1 anna@example.com");
            screen.Execute("type 2 anna123");
            screen.Execute("type 3 " + server.Url);
            screen.Execute("tap 4");
            // The "4 More" tab label shows that the login succeeded, so the More tab can then be
            // opened as tab 4.
            WaitFor(screen, "4 More");
            screen.Execute("tab 4");
            return screen;
        }

        // Jobs M3, M6: the More tab tells who is logged in; "Log out" forgets the login and returns to the login page.
        [Fact]
        public void LogOutFromTheMoreTabReturnsToTheLoginPage()
        {
            var screen = MoreTab();
            var shown = WaitFor(screen, "You are logged in as Anna Berg on 7 (anna@example.com)");
            // The regex finds the number of the entry whose line contains "Log out".
            shown = screen.Execute("tap " + Regex.Match(shown, @"(\d+)\. [^\n]*Log out").Groups[1].Value);

            WaitFor(screen, "== Log in ==");
            Assert.False(UserData.IsLoggedIn);
            Assert.Null(UserCache.Instance);
        }
    
        // Job M7: a long press on the More tab's footer sends the outbox databases to the server.
        [Fact]
        public void LongPressOnTheFooterSendsTheOutboxFiles()
        {
            var screen = MoreTab();
            var shown = WaitFor(screen, "You are logged in as");
            // The footer is the entry marked "(hold)"; the hold's result already holds the
            // confirmation text.
            shown = screen.Execute("hold " + Regex.Match(shown, @"(\d+)\. [^\n]*\(hold\)").Groups[1].Value + " 0 10000");
            Assert.Contains("Outbox files will now be sent", shown);
            // Dismissing the confirmation starts the upload that the next wait expects to finish.
            screen.Execute("answer OK");

            WaitFor(screen, "Outbox files successfully sent");
            // The server keeps uploaded outbox files by the user's email and file name.
            Assert.Contains("anna@example.com/Outbox.db3", server.State.BackupFiles.Keys);
        }
    }
}
