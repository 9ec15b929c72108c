using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Calbedex.Shared.Geometry2D;
using FM.Common.Caching;
using FM.Common.Views;
using FMApp.Common.Controls;
using FMApp.Common.Views;
using FMApp.Rooms.Views;
using Xamarin.Forms;
using Xunit;

namespace FM.Tests
{
    /// <summary>Taps on the map and the floor plan, on the same setup.</summary>
    public partial class LocationPagesTests
    {
        /// <summary>The Locations map showing the work orders' signs, tapped on Leaking tap's sign until its callout opens.</summary>
        string WorkOrderCalloutOnTheMap()
        {
            var workOrder = server.State.WorkOrders.First(w => w.MasterID == 1001);
            (workOrder.Latitude, workOrder.Longitude) = (56.165, 10.17);
            var shown = Show(() => new LocationPage());
            WaitFor("results");
            shown = screen.Execute("tap " + N(shown, "FilterButton"));
            screen.Execute("tap " + N(shown, "Work orders"));
            screen.Execute("tap " + N(screen.Execute("show"), "[Apply]"));
            shown = WaitFor("sign ");
            // Taps on clustered markers zoom in; the sign's own callout opens once they stand apart.
            for (var i = 0; i < 10 && !shown.Contains("[Create]"); i++)
            {
                var sign = Regex.Match(shown, @"sign ""Leaking tap"" at (-?\d+),(-?\d+)");
                shown = screen.Execute($"tap 1 {sign.Groups[1].Value} {sign.Groups[2].Value}");
            }
            return shown;
        }

        // Job L6: a work order's sign on the map opens its report from the callout.
        [Fact]
        public void WorkOrderSignOnTheMapOpensItsReport()
        {
            var shown = WorkOrderCalloutOnTheMap();
            screen.Execute("tap " + N(shown, "Leaking tap / Registered"));

            Assert.Contains("== Work order WO-1001 ==", WaitFor("== Work order WO-1001 =="));
        }

        // Job L7: Create at a point of the map registers a ticket at that position.
        [Fact]
        public void TicketCreatedAtAMapPointHasItsPosition()
        {
            var shown = screen.Execute("tap " + N(WorkOrderCalloutOnTheMap(), "[Create]"));
            shown = screen.Execute("answer Ticket");
            FillTicket(shown, "Loose paving stone");

            var ticket = WaitForTicket("Loose paving stone");
            Assert.Equal(56.165, ticket.Latitude.Value, 0.005);
            Assert.Equal(10.17, ticket.Longitude.Value, 0.005);
        }

        /// <summary>The ground floor's plan of Main Office showing the tickets' signs, tapped on the ticket in room 1.01.</summary>
        string TicketCalloutOnTheFloorPlan()
        {
            Show(() => new BuildingPage(BuildingCache.Instance.GetBuilding(1)));
            screen.Execute("tap " + N(WaitFor("Ground floor"), "Ground floor"));
            var shown = screen.Execute("tap " + N(WaitFor("► Ground floor"), "FilterButton"));
            screen.Execute("tap " + N(shown, "Tickets"));
            screen.Execute("tap " + N(screen.Execute("show"), "[Apply]"));
            WaitFor("1 results");
            return TapFloorPlan(200, 150);
        }

        /// <summary>Taps the floor plan where it shows the drawing position: the first tap on a room fetches the rooms, the next one opens the callout.</summary>
        string TapFloorPlan(double x, double y)
        {
            var map = Descendants(navigation.CurrentPage).OfType<RoomDrawingTileMapView>().First();
            var point = map.MapToCanvasSpace(new Double2(x, y)) / map.TileRenderPixelScale();
            screen.Execute($"tap 1 {point.X:0} {point.Y:0}");
            // The screen may settle while the rooms are still read behind the popup: the next tap waits until they are.
            WaitUntil(() => !screen.Execute("show").Contains("-- popup background --"));
            return screen.Execute($"tap 1 {point.X:0} {point.Y:0}");
        }

        // Jobs L17, L18 offline: a room report opened before (its room's id stays in the room cache) no longer keeps the popup of a tap on a room not yet read up for good.
        [Fact]
        public void RoomPopupClosesOfflineAfterARoomReport()
        {
            Show(() => new BuildingPage(BuildingCache.Instance.GetBuilding(1)));
            screen.Execute("tap " + N(WaitFor("Ground floor"), "Ground floor"));
            WaitFor("ThreeD.png");
            screen.Execute("offline");
            Show(() => new RoomReportPage(21, ""));
            screen.Execute("back");

            Assert.DoesNotContain("Could not find room", TapFloorPlan(200, 150));
        }

        // Job L21: the 3D view's callout of a tapped element opens the element's information and its asset's report.
        [Fact]
        public void ThreeDCalloutOpensTheElementAndItsAsset()
        {
            Show(() => new BuildingPage(BuildingCache.Instance.GetBuilding(1)));
            screen.Execute("tap " + N(WaitFor("Ground floor"), "Ground floor"));
            WaitFor("ThreeD.png");
            // 3D opens where the floor plan was tapped, here just in front of the pump.
            screen.Execute("tap " + N(TapFloorPlan(300, 340), "ThreeD.png"));
            screen.Execute("answer Download");
            screen.Execute("tap " + N(WaitFor("2 of 2 elements"), "ThreeDView"));

            screen.Execute("tap " + N(WaitFor("assetBtn"), "\"Pump P-01\""));
            Assert.Matches(@"""Name""\n\s*\d+\. ""Pump P-01""", WaitFor("BIM element"));
            screen.Execute("back");
            screen.Execute("tap " + N(WaitFor("assetBtn"), "assetBtn"));
            Assert.Contains("[1] Edit", WaitFor("== Pump P-01 ==\ntools"));
        }

        // Jobs L15, L20 offline: a drawing whose info cannot be read shows the error with Try again instead of the plan before it;
        // the drawing tree and the 3D model's download tell their failure instead of staying busy.
        [Fact]
        public void FloorPlanOfflineTellsWhatFailed()
        {
            Show(() => new BuildingPage(BuildingCache.Instance.GetBuilding(1)));
            screen.Execute("tap " + N(WaitFor("Ground floor"), "Ground floor"));
            screen.Execute("tap " + N(WaitFor("ThreeD.png"), "FloatingButton"));
            screen.Execute("tap " + N(WaitFor("First floor |"), "First floor |"));
            screen.Execute("offline");
            var shown = screen.Execute("tap " + N(WaitFor("First floor plan"), "First floor plan"));
            Assert.Contains("[Try again]", shown);
            Assert.DoesNotContain("RoomDrawingTileMapView", shown);

            Assert.Contains("** alert: Error **", screen.Execute("tap " + N(shown, "FloatingButton")));
            shown = screen.Execute("answer OK");
            Assert.DoesNotContain("drawing hierarchy", shown);
            screen.Execute("tap " + N(shown, "ThreeD.png"));
            shown = screen.Execute("answer Download");
            Assert.Matches(@"""Error""\n\s*\d+\. ""No internet connection""", shown);
            Assert.DoesNotContain("popup", screen.Execute("tap " + N(shown, "[OK]")));
        }

        static IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => new[] { child }.Concat(Descendants(child)));

        // Jobs L16, L17: filtered to tickets, the floor plan's callout lists the ticket in the tapped room and opens its report.
        [Fact]
        public void TicketSignOnTheFloorPlanOpensItsReport()
        {
            var shown = TicketCalloutOnTheFloorPlan();
            Assert.Contains("1.01 Room 1.01", shown);
            screen.Execute("tap " + N(shown, "Too warm in room 1.01."));

            Assert.Contains("== Ticket HD-1102 ==", WaitFor("== Ticket HD-1102 =="));
        }

        // Jobs L17, L19: the room title of the floor plan's callout opens the room's report with its Edit (EditRoomSavesLayerFields saves it).
        [Fact]
        public void CalloutRoomTitleOpensTheRoomReport()
        {
            var shown = TicketCalloutOnTheFloorPlan();
            screen.Execute("tap " + N(shown, "\"1.01\" (tap)"));

            var report = WaitFor("Linoleum");
            Assert.Contains("== Room information ==", report);
            Assert.Contains("[1] Edit", report);
        }

        // Jobs H4, L18: Create on the floor plan registers a ticket at the tapped position, in the room and on the floor.
        [Fact]
        public void TicketCreatedOnTheFloorPlanIsPlacedThere()
        {
            var shown = screen.Execute("tap " + N(TicketCalloutOnTheFloorPlan(), "[Create]"));
            shown = screen.Execute("answer Ticket");
            FillTicket(shown, "Radiator is cold");

            var ticket = WaitForTicket("Radiator is cold");
            Assert.Equal((11, 21), (ticket.FloorMasterID, ticket.RelatedRoomMasterID));
            // A view unit spans several drawing units at this zoom.
            Assert.Equal(200, ticket.MapX, 10.0);
            Assert.Equal(150, ticket.MapY, 10.0);
        }

        // Job L18: without creation access the floor plan's callout offers no Create.
        [Fact]
        public void FloorPlanOffersNoCreateWithoutCreationAccess()
        {
            UserCache.Instance.Settings.NoCreationAccess = true;

            Assert.DoesNotContain("[Create]", TicketCalloutOnTheFloorPlan());
        }

        void FillTicket(string shown, string description)
        {
            screen.Execute("tap " + N(shown, "Topic"));
            shown = screen.Execute("answer Indoor climate");
            screen.Execute("type " + N(shown, "editor") + " " + description);
            screen.Execute("tool 1");
        }
    }
}
