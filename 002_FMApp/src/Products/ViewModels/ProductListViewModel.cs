/*
 * The view model for choosing a product. It points the shared per-user product list cache at the
 * given filter and subscribes to the cache's change and failure events. When new data arrives, the
 * list is rebuilt with a "no product" row on top and handed to the searchable base collection. A
 * failure only refreshes the no-data status. DisposeViewModel removes both handlers; without that
 * call, the cache's events keep calling into this view model.
 */
using Common.Utilities;
using Common.ViewModels;
using System.Collections.Generic;
using Xamarin.Forms;
using FM.Assets.Caching;
using FM.Common.Caching;
using FM.Service;


namespace FMApp.Products.ViewModels
{
    public class ProductListViewModel : ViewModelSearchable<ProductListItem>
    {
        public List<ProductListItem> Products = new List<ProductListItem>();
        Command refreshListCommand;
        /// <summary>
        /// The cache is looked up on every access rather than stored, so each use reads whatever
        /// UserCache.Instance holds at that moment.
        /// </summary>
        private ProductListCache Cache => UserCache.Instance.ProductListCache;
        public int DisplayedClassificationMasterId;
        
        public Command RefreshListCommand
        {
            get
            {
                return refreshListCommand ?? (refreshListCommand = new Command(ExecutePullToRefresh, () => { return true; }));
            }
        }

        public ProductListViewModel(ProductFilter filter)
        {
            PageTitle = "Vælg produkt";
            RefreshCommand = new Command(() => { Update(); });
            OrderBy = SortType.Alphabetically;
            // The filter is set on the cache before any Update call, so the first load already
            // uses it.
            this.Cache.Filter = filter;
            Cache.CacheChanged += Cache_CacheChanged;
            Cache.Failed += Cache_Failed;
            UpdateStatus();
        }

        public override void DisposeViewModel()
        {
            Cache.CacheChanged -= Cache_CacheChanged;
            Cache.Failed -= Cache_Failed;
        }

        public void Update(bool loadFromCache = false)
        {
            // A request made while busy is dropped, not queued.
            if (IsBusy)
                return;

            Cache.Update(loadFromCache);
            UpdateStatus();
        }

        private void ExecutePullToRefresh()
        {
            IsPullingToRefresh = true;
            Update();
        }

        private void Cache_CacheChanged(object sender, object e)
        {
            var products = Cache.Products;
            // A fresh list replaces the field instead of clearing the old one, so code still
            // holding the previous list does not see it change.
            this.Products = new List<ProductListItem>();
            foreach (var item in products)
            {
                this.Products.Add(item);
            }
            // A placeholder with MasterID -1 goes at index 0 so the user can explicitly pick no
            // product; its title is the translated text inside angle brackets.
            this.Products.Insert(0, new ProductListItem() {MasterID = -1, Title = "<"+L.T("No product")+">"});
            SetCollectionFromList(Products);
            UpdateStatus();
        }

        private void Cache_Failed(object sender, object e)
        {
            UpdateStatus();
        }

        protected override bool IncludeItem(string searchString, ProductListItem item)
        {
            // The search string is matched by words against both Title and Detail.
            return CalbedexUtil.ContainsWords(searchString, item.Title, item.Detail);
        }

        protected override string GetOrderByString(ProductListItem item)
        {
            return item.Title;
        }

        protected override int GetOrderByInteger(ProductListItem item)
        {
            // In ascending order, the -1 placeholder comes before any non-negative product ID.
            return item.MasterID;
        }

        private void UpdateStatus()
        {
            UpdateNoDataWithDefaultBehaviour(Cache, "No data", "", true);
        }
    }
}
