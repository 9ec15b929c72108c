using System;
using Xamarin.Forms;
using Common.Controls.Tree;
using Common.Utilities;

namespace Common.Controls
{
    /// <summary>
    /// Picks a node of a tree: tapping a node with children expands or collapses it, tapping a
    /// leaf raises ItemSelected. The branch holding the current selection starts expanded.
    /// </summary>
    public class SelectTreeItemPage : ExtendedContentPage
    {
        public event EventHandler<TreeNode> ItemSelected;

        public SelectTreeItemPage(string title, TreeNode root, int selectedID)
        {
            Title = title;
            var tree = new TreeView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    var cell = new TextCell();
                    cell.SetBinding(TextCell.TextProperty, nameof(TreeNode.Title));
                    return cell;
                })
            };
            if (root != null)
            {
                ExpandTo(root, selectedID);
                root.DescendantClicked += (sender, node) => ItemSelected?.Invoke(this, node);
                tree.Root = root;
            }
            tree.ItemSelected += (sender, e) =>
            {
                if (!(e.SelectedItem is TreeNode node))
                    return;
                if (node.IsExpandable)
                    node.OnExpand();
                else
                    node.OnClicked(null);
            };
            var search = new SearchBar { Placeholder = L.T("Search") };
            search.TextChanged += (sender, e) => root?.PerformSearch(e.NewTextValue);
            Content = new StackLayout { Spacing = 0, Children = { search, tree } };
        }

        /// <summary>Expands the ancestors of the node with this ID; true when it is in the tree.</summary>
        static bool ExpandTo(TreeNode node, int id)
        {
            foreach (var child in node.Children)
            {
                if (child.ID == id || ExpandTo(child, id))
                {
                    if (node.Parent != null)
                        node.IsExpanded = true;
                    return true;
                }
            }
            return false;
        }
    }
}
