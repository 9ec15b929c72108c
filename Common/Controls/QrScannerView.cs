using System;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// The camera preview that reads QR codes. The preview itself is drawn by the platform
    /// renderer, which calls OnScanned with each code it reads; the view holds the torch state.
    /// </summary>
    public class QrScannerView : View
    {
        /// <summary>Raised with the text of each code read while the scanner is shown.</summary>
        public event EventHandler<string> QrScanResult;

        public bool IsFlashOn { get; private set; }

        public void FlashOnOff()
        {
            IsFlashOn = !IsFlashOn;
            OnPropertyChanged(nameof(IsFlashOn));
        }

        /// <summary>Called by the renderer (or the text screen's "scan TEXT") with a read code; a hidden scanner reads nothing.</summary>
        public void OnScanned(string text)
        {
            if (IsVisible && !string.IsNullOrEmpty(text))
                QrScanResult?.Invoke(this, text);
        }
    }
}
