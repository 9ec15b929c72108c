using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace Common.Controls.Tree
{
    /// <summary>The rows a TreeView shows: the visible nodes of its tree, in order.</summary>
    public class TreeNodeList : ObservableCollection<TreeNode>
    {
        public TreeNodeList(IEnumerable<TreeNode> nodes) : base(nodes)
        {
        }

        public List<TreeNode> GetList() => this.ToList();
    }

    /// <summary>
    /// A list of the visible nodes of the tree under Root (the root itself is not shown). The
    /// rows follow the tree as nodes expand, collapse or are searched.
    /// </summary>
    public class TreeView : ListView
    {
        TreeNode root;

        public TreeView()
        {
            // A row stays tappable again after it was selected.
            ItemSelected += (sender, e) =>
            {
                if (e.SelectedItem != null)
                    Device.BeginInvokeOnMainThread(() => SelectedItem = null);
            };
        }

        public TreeNode Root
        {
            get => root;
            set
            {
                if (root != null)
                    root.VisibleNodesChanged -= Root_VisibleNodesChanged;
                root = value;
                if (root != null)
                    root.VisibleNodesChanged += Root_VisibleNodesChanged;
                UpdateRows();
            }
        }

        public new TreeNodeList ItemsSource => base.ItemsSource as TreeNodeList;

        public void ScrollToItem(object item)
        {
            ScrollTo(item, ScrollToPosition.Center, false);
        }

        void Root_VisibleNodesChanged(object sender, EventArgs e)
        {
            UpdateRows();
        }

        void UpdateRows()
        {
            base.ItemsSource = new TreeNodeList(root?.VisibleNodes() ?? new List<TreeNode>());
        }
    }
}
