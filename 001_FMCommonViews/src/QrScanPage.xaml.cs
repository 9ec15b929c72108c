/*
 * Shows a camera QR scanner, parses the first scanned string into a QRObject, raises QrScanned
 * with it and removes the page from navigation. Two flags gate scan results: IsRunning holds while
 * the page is on screen, and HasScanned blocks further results until the alert for an invalid code
 * is dismissed. The optional manual button raises ManualRegistrationClicked and also removes the
 * page.
 */
using System;
using System.Runtime.CompilerServices;
using FM.Common.Models;
using Common.Controls;
using Common.Controls.Form.Entries;
using Common.DependencyServices;
using Common.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FM.Common.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QrScanPage : ContentPage
    {
        /// <summary>
        /// Set on the first accepted result; cleared on appearing and after the invalid-code alert
        /// closes.
        /// </summary>
        private bool HasScanned;
        /// <summary>
        /// True from OnAppearing until OnDisappearing or a manual exit; results outside that window
        /// are dropped.
        /// </summary>
        private bool IsRunning;

        public event EventHandler ManualRegistrationClicked;
        public event EventHandler<QRObject> QrScanned;
        
        public QrScanPage(string infoText, bool showManualButton = false)
        {
            Title = "Scan QR code".T();
            InitializeComponent();
            Scanner.QrScanResult += Scanner_OnScanResult;
            textLabel.Text = infoText; 
            manualButton.IsVisible = showManualButton;
            
            TorchButton.Command = new ClickCommand(Torch_Clicked);
        }


        private async void CheckPermission()
        {
            if (!await PermissionUtil.RequestPermission(Permission.CAMERA))
            {
                ShowPermissionDeniedAlert(PhotoMediaType.CAMERA);
            }
            Scanner.IsVisible = true;
        }


        public async void ShowPermissionDeniedAlert(PhotoMediaType media)
        {
            var text = "Allow the app to access your Camera in order to take photos. Change permission in Settings and try again.".T();
            // Any other media value keeps the camera text.
            if (media == PhotoMediaType.LIBRARY)
                text = "Allow the app to access your Photos in order to add photos. Change permission in Settings and try again.".T();

            var setting = await DisplayAlert("Access denied".T(), text, "Open Settings".T(), "Cancel".T());
            // True means the user chose "Open Settings".
            if (setting)
            {
                PermissionUtil.OpenPermissionSettings();
            }
        }


        private void Torch_Clicked()
        {
            Scanner.FlashOnOff();
            // Read after toggling, so the icon matches the new flash state.
            TorchButton.Icon = Scanner.IsFlashOn ? "FlashOn.png" : "FlashOff.png";
        }


        void ManualClicked(object sender, EventArgs eventArgs)
        {
            // The event and page removal run on the main thread because navigation touches the UI.
            Device.BeginInvokeOnMainThread(() =>
            {
                ManualRegistrationClicked?.Invoke(this, EventArgs.Empty);
                Navigation.RemovePage(this);
                IsRunning = false;
            });
        }


        private void Scanner_OnScanResult(object sender, string value)
        {

            if (HasScanned || !IsRunning)
                return;
            // Set before parsing, so a frame arriving while this one is handled cannot raise
            // QrScanned twice.
            HasScanned = true;

            var qrObject = QRObject.Parse(value);

            // A null result means the string did not parse as a QRObject.
            if (qrObject != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    QrScanned?.Invoke(this, qrObject);
                    Navigation.RemovePage(this);
                });
            }
            else
            {
                // Reset once the alert is closed, so the next frame can be tried again after an
                // invalid code.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("Invalid QR-code".T(), "Scan a valid QR-code".T(), "OK".T());
                    HasScanned = false;
                });
            }
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsRunning = true;
            // Reset on every appearance so a page shown again accepts a new scan.
            HasScanned = false;
        }


        protected override void OnDisappearing()
        {
            IsRunning = false;
            base.OnDisappearing();
        }
    }
}
