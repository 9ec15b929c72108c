/*
 * Shows a searchable tree of drawings for one drawing master and reports which leaf the user
 * picks. The constructor builds the view model from the given selection and binds its tree root to
 * the tree view, subscribing to that root's DescendantClicked. Tapping a row either expands it or
 * clicks it, and a descendant click becomes a DrawingItemSelected or LevelCutItemSelected event,
 * depending on the item's Type. Search text is passed to the root's PerformSearch. The first
 * ItemsSource change triggers a one-time scroll to the selected node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using FMApp.Common.Models;
using FMApp.Common.ViewModels;
using Common.Utilities;
using Common.Extensions;
using Common.Controls.Tree;
using System.ComponentModel;
using BIMProxy;
using CarouselView.FormsPlugin.Abstractions;

namespace FMApp.Common.Views
{
    public partial class DrawingSelectionTreePage : global::Common.Controls.ExtendedContentPage
    {
        private readonly DrawingSelectionTreeViewModel ViewModel;
        /// <summary>
        /// One-shot flag: cleared by the first scroll attempt, so later ItemsSource changes (for
        /// example from searching) do not jump the list again.
        /// </summary>
        private bool ScrollToSelectedItemOnStart = true;
        /// <summary>
        /// Set by DisposePage so that a delayed scroll scheduled before disposal does nothing.
        /// </summary>
        private bool IsDisposed = false;
        public DrawingSelectionMode Mode;

        public event EventHandler<HierarchicalDrawingItem> DrawingItemSelected; 
        public event EventHandler<HierarchicalDrawingItem> LevelCutItemSelected;

        public DrawingSelectionTreePage(
            DrawingSelectionMode mode, 
            List<HierarchicalDrawingItem> selection, 
            int drawingMasterID, 
            Func<HierarchicalDrawingItem, int> itemToCount = null)
        {
            Mode = mode;
            ViewModel = new DrawingSelectionTreeViewModel(selection, drawingMasterID, null, itemToCount);
            BindingContext = ViewModel;
			InitializeComponent();
            if(ViewModel.DrawingDrawingTreeRoot != null)
			{
                // Only wired when a root exists; with a null root the tree stays empty and search
                // is skipped as well.
                ViewModel.DrawingDrawingTreeRoot.DescendantClicked += DrawingTree_DescendantClicked;
                DrawingTreeView.Root = ViewModel.DrawingDrawingTreeRoot;

            }

            if(mode == DrawingSelectionMode.Field)
            {
                ToolbarItems.Add(new Command(() => Navigation.PopModalAsyncFixed(true)).CreateCloseButton(true));
                this.SetToolbarTitleCommand(new ClickCommand(ShowBuildingSelectionPage));
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if(ViewModel.Building == null)
            {
                ShowBuildingSelectionPage();
            }
        }

        private void DrawingTreeView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if(!(e.SelectedItem is DrawingTreeNode node))
            {
                return; 
            }
            // Expandable nodes toggle open; only leaf nodes are treated as a click.
            if (node.IsExpandable)
            {
                node.OnExpand();
            }
            else
            {
                node.OnClicked(null);
            }
        }

        private void DrawingTreeView_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ItemsSource")
            {
                // Waits 25 ms off the UI thread, then marshals the scroll back to the main thread,
                // giving the list time to take the new items.
                Task.Delay(25).ContinueWith(t =>
                    Device.BeginInvokeOnMainThread(ScrollToSelectedItem)
                );
            }
        }

        private void ScrollToSelectedItem()
        {
            if (!ScrollToSelectedItemOnStart || IsDisposed)
            {
                return;
            }
            ScrollToSelectedItemOnStart = false;
            // Picks the first node whose IsSelected is true; entries that are not DrawingTreeNode
            // count as unselected.
            var item = DrawingTreeView.ItemsSource.GetList()
                .FirstOrDefault(x => (x as DrawingTreeNode)?.IsSelected ?? false);
            
            if (item != null)
            {
                DrawingTreeView.ScrollToItem(item);
            }
        }

        private void ShowBuildingSelectionPage()
        {
        }

        private void DrawingTree_DescendantClicked(object sender, TreeNode treeNode)
        {
            var drawingTreeNode = (DrawingTreeNode)treeNode;
            // Hides the keyboard before handing the choice to subscribers.
            SearchBarView.Unfocus();
            var selectedDrawing = (HierarchicalDrawingItem)drawingTreeNode.DataObject;

            // Items of any other hierarchy type raise no event.
            if (selectedDrawing.Type == DrawingHierarchyType.Drawing)
            {
                DrawingItemSelected?.Invoke(this, selectedDrawing);
            }
            else if (selectedDrawing.Type == DrawingHierarchyType.LevelCut)
            {
                LevelCutItemSelected?.Invoke(this, selectedDrawing);
            }
        }

        private void SearchBar_OnSearchButtonPressed(object sender, EventArgs e)
        {
            SearchBarView?.Unfocus();
        }

        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            ViewModel.DrawingDrawingTreeRoot?.PerformSearch(e.NewTextValue);
        }

        public override void DisposePage()
        {
            base.DisposePage();
            IsDisposed = true;
        }
    }
}
