using Common.Extensions;
using Common.Utilities;
using FMApp.Common.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FM.Common.Views
{
    /// <summary>A downloaded report or attachment, shown by name and size once it is in the data folder.</summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PDFViewerPage : ContentPage
    {
        public PDFViewerViewModel ViewModel;

        public PDFViewerPage(PDFViewerViewModel viewModel)
        {
            ViewModel = viewModel;
            BindingContext = ViewModel;
            this.SetViewModel(ViewModel);
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, L.T("Back"));
            ViewModel.Load();
        }
    }
}
