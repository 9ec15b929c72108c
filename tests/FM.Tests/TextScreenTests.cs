/*
 * Drives the QR scan page through a text screen that runs commands such as tool, scan and answer
 * against the app and returns what the screen shows. The scan page is pushed above a Work orders
 * page on a navigation stack. A QrScanned handler collects what the page hands on, so the test can
 * check that an invalid code is only alerted and that only the first valid code gets through.
 */
using System.Collections.Generic;
using System.Linq;
using FM.Common.Models;
using FM.Common.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace FM.Tests
{
    public class TextScreenTests
    {
        // Job Q6: the QR scan page on a navigation stack, driven with the text screen's commands.
        [Fact]
        public void QrScanPageAlertsOnAnInvalidCodeAndHandsOnOnlyTheFirstValidOne()
        {
            Forms.Init(null, null);
            var scanned = new List<QRObject>();
            var scanPage = new QrScanPage("Scan a valid QR-code");
            scanPage.QrScanned += (s, qr) => scanned.Add(qr);
            var app = new Application { MainPage = new NavigationPage(new ContentPage { Title = "Work orders" }) };
            app.MainPage.Navigation.PushAsync(scanPage);
            var screen = new TextScreen(app);

            // The tool bar lists the torch tool with its icon.
            Assert.Contains("[1] Torch <FlashOn.png>", screen.Execute("tool 1"));
            var shown = screen.Execute("scan hello");
            Assert.Contains("Invalid QR-code", shown);
            Assert.Empty(scanned);

            // The frames read while the alert is open raise no second alert.
            screen.Execute("scan hello");
            Assert.DoesNotContain("Invalid QR-code", screen.Execute("answer OK"));
            // The page hands on the valid code with MasterID 201 and pops back to Work orders.
            shown = screen.Execute("scan Asset:201:1:P-01");
            Assert.Equal(201, scanned.Single().MasterID);
            Assert.Contains("== Work orders ==", shown);
            // With the page gone, a further scan finds no scanner and hands nothing on.
            Assert.StartsWith("no QR scanner", screen.Execute("scan Asset:202:1:P-02"));
            Assert.Single(scanned);
        }
    }
}
