/*
 * The page where the user picks a product. Each constructor builds the view model with the filter,
 * binds it and loads from the cache before InitializeComponent builds the XAML. The second
 * constructor also prefills the search with a classification name. Choosing a row raises
 * ProductEventHandler with the item and pops the page, so the opening code gets its result by
 * subscribing to that field.
 */
using FMApp.ViewModels;
using FMApp.Products.ViewModels;
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Common.Utilities;
using Common.Extensions;
using FM.Common.Caching;
using FM.Service;

namespace FMApp.Products.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProductListPage : ContentPage
    {
        public ProductListViewModel ViewModel;
        public EventHandler<ProductListItem> ProductEventHandler; 
        private string classificationName;
        private bool justCreated = true;

        public ProductListPage(ProductFilter filter)
        {
            ViewModel = new ProductListViewModel(filter);
            this.SetViewModel(ViewModel);
            // Passing true loads from the cache at once, so the list has data before the page
            // first appears.
            ViewModel.Update(true);
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, Language.Translate("Back"));
        }

        public ProductListPage(ProductFilter filter, string classificationName)
        {
            ViewModel = new ProductListViewModel(filter);
            this.SetViewModel(ViewModel);
            ViewModel.Update(true);
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, Language.Translate("Back"));
            
            // This must come after InitializeComponent, because SearchBar is created from the
            // XAML.
            SearchBar.Text = classificationName;
            ViewModel.PerformSearch(classificationName);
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
            // The "no product" placeholder is passed on like any other item.
            ProductEventHandler?.Invoke(this, e.SelectedItem as ProductListItem); 
            Navigation.PopAsyncFixed();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The first appearance skips a reload because the constructor already loaded. Later
            // appearances, such as returning from another page, refresh without the cache.
            if (!justCreated)
            {
                ViewModel.Update(false);
            }
            justCreated = false;
            // Clearing the highlight lets the same row be tapped again later.
            ProductView.SelectedItem = null;
        }
    }
}
