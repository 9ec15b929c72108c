using System;
using Common.Extensions;
using Common.Utilities;
using FMApp.Assets.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.Assets.Views
{
    /// <summary>
    /// The asset changes still waiting to be sent, newest first; pull to refresh sends them again.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssetOutboxPage : ContentPage
    {
        readonly AssetOutboxViewModel ViewModel;

        public AssetOutboxPage()
        {
            ViewModel = new AssetOutboxViewModel();
            this.SetViewModel(ViewModel);
            BindingContext = ViewModel;
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, L.T("Back"));
        }

        void SearchTextChanged(object sender, TextChangedEventArgs args)
        {
            ViewModel.PerformSearch(args.NewTextValue);
        }

        void SearchButtonPressed(object sender, EventArgs e)
        {
            (sender as SearchBar).Unfocus();
        }

        void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // A queued change has nothing to open; the row is only unmarked again.
            OutboxView.SelectedItem = null;
        }
    }
}
