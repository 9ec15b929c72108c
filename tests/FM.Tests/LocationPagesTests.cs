using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using FM.Common.Caching;
using FM.Common.Models;
using FM.Common.Views;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.Common.Views;
using FMApp.PreventiveMaintenance.ViewModels;
using FMApp.PreventiveMaintenance.Views;
using FMApp.Rooms.Views;
using Xamarin.Forms;
using Xunit;

namespace FM.Tests
{
    /// <summary>The Locations tab, the building pages and the location picker, driven on the text screen against FMServer in-process.</summary>
    [Collection("WS")]
    public partial class LocationPagesTests : SignedInPageTests
    {
        public LocationPagesTests() : base("Start")
        {
            // What the login page sets up for a signed-in user.
            global::Common.Models.UserData.CustomerID = customerID;
        }

        string Show(Func<Page> create)
        {
            Device.BeginInvokeOnMainThread(() => navigation.PushAsync(create()));
            return screen.Execute("show");
        }

        /// <summary>The screen once it shows the text (answers from the server arrive in the background).</summary>
        string WaitFor(string text)
        {
            var shown = screen.Execute("show");
            for (var i = 0; i < 50 && !shown.Contains(text); i++)
            {
                Thread.Sleep(100);
                shown = screen.Execute("show");
            }
            return shown;
        }

        static void WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        // Jobs L1, L4: the map shows the buildings and the lots; its signs follow the filter: one object type, and words matched ignoring case.
        [Fact]
        public void FilterShowsTheChosenRegistrationsOnTheMap()
        {
            var shown = Show(() => new LocationPage());
            Assert.Contains("0 results", WaitFor("results"));
            Assert.Contains("cluster of 4", WaitFor("cluster of 4"));

            shown = screen.Execute("tap " + N(shown, "FilterButton"));
            shown = screen.Execute("tap " + N(shown, "Assets"));
            screen.Execute("type " + N(shown, "Enter search") + " PUMP");
            Assert.Contains("Assets containing 'PUMP'", screen.Execute("tap " + N(shown, "[Apply]")));
            shown = WaitFor("sign \"Pump P-01\"");
            Assert.Contains("1 results", shown);

            shown = screen.Execute("tap " + N(shown, "FilterBar"));
            screen.Execute("type " + N(shown, "Enter search") + " valve");
            screen.Execute("tap " + N(screen.Execute("show"), "[Apply]"));
            shown = WaitFor("0 results");
            Assert.DoesNotContain("Pump P-01", shown);
        }

        // Job L4: Back from the filter page keeps the filter, and the filter button opens the page again.
        [Fact]
        public void BackFromTheSignFilterKeepsItAndTheButtonOpensItAgain()
        {
            var shown = Show(() => new LocationPage());
            shown = screen.Execute("tap " + N(WaitFor("results"), "FilterButton"));
            screen.Execute("tap " + N(shown, "Assets"));
            shown = screen.Execute("back");
            Assert.DoesNotContain("[Apply]", shown);

            shown = screen.Execute("tap " + N(shown, "FilterButton"));
            Assert.Contains("[Apply]", shown);
        }

        // Jobs L5, L9: the building list opens the chosen building, which becomes the last used one.
        [Fact]
        public void ListModeOpensTheChosenBuilding()
        {
            Show(() => new LocationPage());
            var shown = screen.Execute("tool 1");
            Assert.Contains("Main Office (HQ)", shown);

            shown = screen.Execute("tap " + N(shown, "Warehouse"));

            Assert.Contains("== Warehouse ==", WaitFor("Dock Road 7"));
            Assert.Equal(2, UserCache.Instance.Config.LastUsedBuildingMasterID);
        }

        // Job L11: a building's contact persons and suppliers, one list at a time; the search skips a supplier without company or description.
        [Fact]
        public void BuildingContactsListContactPersonsAndSuppliers()
        {
            Show(() => new BuildingPage(BuildingCache.Instance.GetBuilding(1)));
            WaitFor("FLOORS");
            var shown = screen.Execute("tool 1");
            shown = WaitFor("Dorte Krog");
            Assert.Contains("[Add work order]", shown);
            Assert.DoesNotContain("Erik Sand", shown);

            shown = screen.Execute("tap " + N(shown, "[Suppliers]"));

            Assert.Contains("Erik Sand", shown);
            Assert.Contains("Frida Lund", shown);
            Assert.DoesNotContain("Dorte Krog", shown);
            Assert.DoesNotContain("[Add work order]", shown);

            shown = screen.Execute("type " + N(shown, "search") + " erik");
            Assert.Contains("Erik Sand", shown);
            Assert.DoesNotContain("Frida Lund", shown);
        }

        // Job L10: the building's work orders open filtered on the building, and the filter bar counts the rows shown.
        [Fact]
        public void BuildingWorkOrdersCountTheRowsShown()
        {
            Show(() => new BuildingPage(BuildingCache.Instance.GetBuilding(1)));
            screen.Execute("tap " + N(WaitFor("FLOORS"), "\"Work orders\""));

            var shown = WaitFor("Repair pump");
            Assert.Contains("Leaking tap", shown);
            Assert.Contains("\"6 results\"", shown);
        }

        // Jobs L12, L13: the building report's Edit saves the layer fields; a required field left empty is named.
        [Fact]
        public void EditBuildingSavesLayerFieldsAndNamesMissingOnes()
        {
            var shown = Show(() => new BuildingPage(BuildingCache.Instance.GetBuilding(1)));
            shown = screen.Execute("tap " + N(shown, "Harbour Street"));
            Assert.Contains("1998", WaitFor("Year built"));
            screen.Execute("tool 1");
            shown = WaitFor("entry (Year built");

            screen.Execute("type " + N(shown, "entry (Year built"));
            shown = screen.Execute("tool 1");
            Assert.Contains("Missing fields", shown);
            Assert.Contains("Year built", shown);
            shown = screen.Execute("answer OK");
            screen.Execute("type " + N(shown, "entry (Year built") + " 2005");
            screen.Execute("tool 1");

            WaitUntil(() => server.State.Buildings.First(b => b.MasterID == 1).LayerData.Any(d => d.LayerFieldMasterID == 85 && d.TextValue == "2005"));
            Assert.Contains("== Building information ==", screen.Execute("show"));
        }

        // Job L19: the room report's Edit saves the room's layer fields.
        [Fact]
        public void EditRoomSavesLayerFields()
        {
            Show(() => new RoomReportPage(21, ""));
            WaitFor("Linoleum");
            screen.Execute("tool 1");
            var shown = WaitFor("entry (Floor covering)");

            screen.Execute("type " + N(shown, "entry (Floor covering)") + " Parquet");
            screen.Execute("tool 1");

            WaitUntil(() => server.State.Rooms.First(r => r.MasterID == 21).LayerData.Any(d => d.LayerFieldMasterID == 84 && d.TextValue == "Parquet"));
        }

        // The location picker (W9, A2): a work order's building is chosen from the picker's list.
        [Fact]
        public void LocationPickerHandsTheChosenBuildingToTheWorkOrder()
        {
            var shown = Show(() => new EditWorkOrderPage(new EditWorkOrderViewModel(RpcUtilities.GetEmptyWorkOrder(), WorkOrderMobileAction.Add)));
            shown = screen.Execute("tap " + N(WaitFor("Place on building"), "Place on building"));
            Assert.Contains("== Locations ==", shown);
            shown = screen.Execute("tool 1");

            shown = screen.Execute("tap " + N(shown, "Warehouse"));

            Assert.Contains("Warehouse", WaitFor("Warehouse"));
            Assert.Equal(2, UserCache.Instance.Config.LastUsedBuildingMasterID);
        }

        // Jobs L14, L15: a floor opens its drawing; the drawing tree, searched, switches to another floor's drawing.
        [Fact]
        public void DrawingTreeSwitchesTheFloorPlan()
        {
            var shown = Show(() => new BuildingPage(BuildingCache.Instance.GetBuilding(1)));
            shown = screen.Execute("tap " + N(WaitFor("Ground floor"), "Ground floor"));
            shown = WaitFor("► Ground floor");

            shown = screen.Execute("tap " + N(shown, "► Ground floor"));
            Assert.Contains("== Select drawing ==", WaitFor("Select drawing"));
            shown = screen.Execute("type " + N(shown, "search") + " First floor plan");
            Assert.Equal(3, Regex.Matches(shown, @"\d+\. row").Count);
            shown = screen.Execute("tap " + N(shown, "row First floor plan"));

            Assert.Contains("► First floor", WaitFor("► First floor"));
        }

        // Job L20: the 3D view's filter: the white model, with the full viewer explained while the model has no view filters.
        [Fact]
        public void ThreeDFilterChoosesTheWhiteModel()
        {
            Show(() => new BuildingPage(BuildingCache.Instance.GetBuilding(1)));
            var shown = screen.Execute("tap " + N(WaitFor("Ground floor"), "Ground floor"));
            shown = screen.Execute("tap " + N(WaitFor("ThreeD.png"), "ThreeD.png"));
            Assert.Contains("3D:", shown);

            shown = screen.Execute("tap " + N(shown, "Eye.png"));
            Assert.Contains("You can navigate freely in the full viewer", shown);
            shown = screen.Execute("tap " + N(shown, "White model"));

            Assert.DoesNotContain("popup background", shown);
            Assert.Contains("3D:", shown);
        }

        // Job L22: augmented reality started from the 3D view opened in room 1.01 finds the user in that room.
        [Fact]
        public void AugmentedRealityFindsTheRoomTheUserStandsIn()
        {
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = new global::Common.Droid.Controls.ExtentedFormsAppCompatActivity();
            Show(() => new BuildingPage(BuildingCache.Instance.GetBuilding(1)));
            screen.Execute("tap " + N(WaitFor("Ground floor"), "Ground floor"));
            WaitFor("ThreeD.png");
            screen.Execute("tap " + N(TapFloorPlan(300, 300), "ThreeD.png"));
            screen.Execute("answer Download");
            var shown = screen.Execute("tap " + N(WaitFor("AugmentedReality.png"), "AugmentedReality.png"));
            screen.Execute("tap " + N(shown, "[Continue]"));

            // Found in the room, the session starts aligning the model.
            Assert.Contains("Move and rotate the model with your fingers", screen.Execute("answer Allow"));
        }

        // Job L22: augmented reality is explained before it starts; Cancel leaves the 3D view as it was.
        [Fact]
        public void AugmentedRealityIsExplainedFirst()
        {
            Show(() => new BuildingPage(BuildingCache.Instance.GetBuilding(1)));
            var shown = screen.Execute("tap " + N(WaitFor("Ground floor"), "Ground floor"));
            shown = screen.Execute("tap " + N(WaitFor("ThreeD.png"), "ThreeD.png"));

            shown = screen.Execute("tap " + N(shown, "AugmentedReality.png"));
            Assert.Contains("Align the model", shown);
            Assert.Contains("[Continue]", shown);
            shown = screen.Execute("tap " + N(shown, "[Cancel]"));

            Assert.DoesNotContain("Align the model", shown);
            Assert.Contains("3D:", shown);
        }
    }
}
