using System;
using Common.BimEngine;
using Common.Extensions;
using Common.Utilities;
using Common.ViewModels;
using Common.Views;
using FM.Service;
using FMApp.ViewModels.Popups;
using Xamarin.Forms;

namespace FMApp.Common.Helpers
{
    /// <summary>
    /// Gets a building's model ready for the full 3D viewer: a downloaded model is ready at once
    /// (and a newer one is offered); otherwise the user is asked to download it, with progress in
    /// a popup.
    /// </summary>
    public class FreeViewerHandler
    {
        public Page Page { get; set; }
        public int BIMBuildingBaseID { get; set; }

        /// <summary>The downloaded model can be loaded.</summary>
        public event EventHandler ModelReady;
        /// <summary>A download ended well; the model can be loaded again.</summary>
        public event EventHandler DownloadSucceeded;
        /// <summary>A download was cancelled or failed and its popup closed.</summary>
        public event EventHandler DownloadClosed;
        /// <summary>The user did not want the model downloaded.</summary>
        public event EventHandler DownloadDeclined;
        /// <summary>A newer model replaces the loaded one.</summary>
        public event EventHandler WillUpdateModel;

        public async void Start()
        {
            var id = BIMBuildingBaseID;
            if (Loader.IsReady(WS.Bim, id, () => OfferUpdate(id)))
            {
                ModelReady?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (await Page.DisplayAlert(L.T("3D model"), L.T("The 3D model must be downloaded to the device. Download it now?"), L.T("Download"), L.T("Cancel")))
                Download(id);
            else
                DownloadDeclined?.Invoke(this, EventArgs.Empty);
        }

        async void OfferUpdate(int id)
        {
            // The answer may come after another building was opened.
            if (id != BIMBuildingBaseID)
                return;
            if (await Page.DisplayAlert(L.T("3D model"), L.T("A newer 3D model is available. Download it now?"), L.T("Download"), L.T("Later")))
            {
                WillUpdateModel?.Invoke(this, EventArgs.Empty);
                Download(id);
            }
        }

        async void Download(int id)
        {
            var popup = new ActivityPopupPage(new ModelDownloadViewModel(id));
            popup.Closed += (sender, closed) =>
            {
                if (closed == ActivityPopupViewModelBase.ClosedEvent.Success)
                    DownloadSucceeded?.Invoke(this, EventArgs.Empty);
                else
                    DownloadClosed?.Invoke(this, EventArgs.Empty);
            };
            await Page.Navigation.PushPopupAsyncFixed(popup);
        }
    }
}
