using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Calbedex.Shared.Geometry2D;
using Common.Controls;
using FM.Common.Caching;
using FM.Common.Models;
using FM.Common.ViewModels;
using FM.Common.Views;
using FM.Service;
using FMApp.Common.ViewModels;
using FMApp.Common.Views;
using Xamarin.Forms;
using Xunit;

namespace FM.Tests
{
    /// <summary>The ticket, helpdesk, QR result and report-file pages, driven on the text screen against FMServer in-process.</summary>
    [Collection("WS")]
    public class TicketPagesTests : SignedInPageTests
    {
        public TicketPagesTests() : base("Work orders")
        {
        }

        /// <summary>Opens the page on the main thread as its callers do: pushed, or modal in a navigation page of its own.</summary>
        string Show(Func<Page> create, bool modal = false)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (modal)
                    navigation.Navigation.PushModalAsync(new ExtendedNavigationPage(create()));
                else
                    navigation.PushAsync(create());
            });
            return screen.Execute("show");
        }

        // Jobs Q4, Q5, H6: a scanned room shows the server's actions; "Register helpdesk" queues a case on the room.
        [Fact]
        public void ScannedRoomRegistersAHelpdeskCaseWithARequiredTopic()
        {
            var shown = Show(() => new QrResultPage(QRObject.Parse("RoomMasterRecord:21:1").ToHelpdeskObjectInfo()));
            Assert.Contains("Room 1.01 / Main Office", shown);

            shown = screen.Execute("tap " + N(shown, "[Register helpdesk]"));
            Assert.Contains("Missing fields", screen.Execute("tool 1"));
            screen.Execute("answer OK");
            shown = screen.Execute("tap " + N(shown, "Topic"));
            Assert.DoesNotContain("Water and drains", shown);
            shown = screen.Execute("answer Light and power");
            screen.Execute("type " + N(shown, "editor") + " The lamp by the door is out");
            shown = screen.Execute("tool 1");

            Assert.Contains("[Create workorder]", shown);
            var ticket = WaitForTicket("The lamp by the door is out");
            Assert.Equal((21, 902), (ticket.RelatedRoomMasterID, ticket.TopicMasterId));
        }

        // Job Q4: an object the server does not know is reported and the page closes; offline, the device's list stays.
        [Fact]
        public void UnknownObjectClosesTheResultOnlineAndKeepsTheDevicesActionsOffline()
        {
            var info = QRObject.Parse("RoomMasterRecord:999:1").ToHelpdeskObjectInfo();
            var shown = Show(() => new QrResultPage(info));
            Assert.Contains("Unknown QR-code", shown);
            Assert.Contains("== Work orders ==", screen.Execute("answer OK"));

            screen.Execute("offline");
            shown = Show(() => new QrResultPage(info));

            Assert.Contains("[Register helpdesk]", shown);
            Assert.Contains("[Create workorder]", shown);
            Assert.DoesNotContain("Unknown QR-code", shown);
        }

        // Job Q5: a scanned building opens its assets at once; "Create workorder" on a room opens the form placed in it.
        [Fact]
        public void ScannedBuildingOpensItsAssetsAndARoomGetsAWorkOrderFormPlacedInIt()
        {
            var shown = Show(() => new QrResultPage(QRObject.Parse("Building:1").ToHelpdeskObjectInfo()));
            Assert.Contains("Pump P-01", shown);

            screen.Execute("back");
            screen.Execute("back");
            shown = Show(() => new QrResultPage(QRObject.Parse("RoomMasterRecord:21:1").ToHelpdeskObjectInfo()));
            shown = screen.Execute("tap " + N(shown, "[Create workorder]"));

            Assert.Contains("Room 1.01", shown);
        }

        // Job H3: a ticket on a map position carries the position and lot, and the map's GPS signs show it once sent.
        [Fact]
        public void TicketOnAMapPositionNeedsTopicAndDescriptionAndReachesTheMap()
        {
            var lot = new Lot { MasterID = 5, Name = "Lot 5" };
            EditTicketViewModel completed = null;
            var shown = Show(() =>
            {
                var page = new EditTicketPage(new Double2(55.5, 12.25), lot);
                page.OnSendCompleted += (sender, viewModel) => completed = viewModel;
                return page;
            }, true);

            Assert.Contains("Topic, Description", screen.Execute("tool 1"));
            screen.Execute("answer OK");
            screen.Execute("tap " + N(shown, "Topic"));
            shown = screen.Execute("answer Water and drains");
            screen.Execute("type " + N(shown, "editor") + " Broken drain cover");
            shown = screen.Execute("tool 1");

            Assert.Contains("== Work orders ==", shown);
            Assert.NotNull(completed);
            var ticket = WaitForTicket("Broken drain cover");
            Assert.Equal((55.5, 12.25, 5), (ticket.Latitude.Value, ticket.Longitude.Value, ticket.RelatedLotMasterID));
            var sign = WS.S.GetSignPositionsForGPSAsync().Result.Single(s => s.MasterID == ticket.MasterID);
            Assert.Equal(CalbedexFmObjectTypeEnum.TicketIssue, sign.ObjectType);
        }

        // Job H5: a ticket on an asset offers only the asset's topics and is related to the asset.
        [Fact]
        public void TicketOnAnAssetOffersTheAssetsTopics()
        {
            var asset = server.State.HelpdeskObjects.Single(o => o.MasterID == 201);
            var shown = Show(() => new EditTicketPage(new EditTicketViewModel(asset, BuildingCache.Instance.GetBuilding(1))), true);
            Assert.Contains("Pump P-01, Main Office", shown);

            shown = screen.Execute("tap " + N(shown, "Topic"));
            Assert.DoesNotContain("Light and power", shown);
            shown = screen.Execute("answer Water and drains");
            screen.Execute("type " + N(shown, "editor") + " Pump leaks");
            screen.Execute("tool 1");

            var ticket = WaitForTicket("Pump leaks");
            Assert.Equal((201, 1, 901), (ticket.RelatedBuildingPartMasterID, ticket.RelatedBuildingMasterID, ticket.TopicMasterId));
        }

        // Job W38 (a report or .pdf link opened): the file is saved in the data folder and shown by name and size; a failed download says so.
        [Fact]
        public void ReportFileIsSavedAndShownByNameAndSize()
        {
            var answer = new TaskCompletionSource<string>();
            WS.S.BeginPrintPdfReport(1001, CalbedexFmObjectTypeEnum.PMWO, false, (e, xml) => answer.SetException(e), answer.SetResult);
            var url = answer.Task.Result;
            var viewModel = new PDFViewerViewModel(url, url);
            var shown = Show(() => new PDFViewerPage(viewModel));

            Assert.Contains("report-WorkOrder-1001.pdf", shown);
            Assert.Matches(@"""\d+([.,]\d)? [kM]?B""", shown);
            Assert.True(File.Exists(viewModel.FilePath));

            shown = Show(() => new PDFViewerPage(new PDFViewerViewModel(server.Url + "nothing/here.pdf", "here.pdf")));
            Assert.Contains("The file could not be downloaded", shown);
        }
    }
}
