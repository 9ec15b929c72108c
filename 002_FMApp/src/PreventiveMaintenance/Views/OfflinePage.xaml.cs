using System;
using Common.Extensions;
using Common.Utilities;
using FMApp.PreventiveMaintenance.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.PreventiveMaintenance.Views
{
    /// <summary>
    /// Downloads the work orders of every offline folder with their setup data and photos, showing
    /// the progress; the page closes when the download is cancelled, completes or fails.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OfflinePage : ContentPage
    {
        readonly OfflineViewModel ViewModel;

        public OfflinePage()
        {
            InitializeComponent();
            Title = L.T("Offline");
            ViewModel = new OfflineViewModel();
            ViewModel.Cancelled += (sender, e) => Close(null);
            ViewModel.Completed += (sender, e) => Close(L.T("The work orders are now available offline."));
            ViewModel.Failed += (sender, e) => Close(L.T("The download failed. Check the connection and try again."));
            BindingContext = ViewModel;
        }

        void Close(string message)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (message != null)
                {
                    await DisplayAlert(L.T("Prepare project for offline use"), message, L.T("OK"));
                }
                await Navigation.PopModalAsyncFixed(true);
            });
        }
    }
}
