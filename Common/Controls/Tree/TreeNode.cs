using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Common.Controls.Tree
{
    /// <summary>
    /// A node of a tree shown by a TreeView. The root itself is not shown: its children are the
    /// top level (Depth 0). Clicks on any node and searches are handled at the root.
    /// </summary>
    public class TreeNode : INotifyPropertyChanged
    {
        readonly List<TreeNode> children = new List<TreeNode>();
        string title;
        bool isExpanded;
        string searchString;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised on the root when a node of its tree is clicked.</summary>
        public event EventHandler<TreeNode> DescendantClicked;

        /// <summary>Raised on the root when the shown nodes change (expanded, collapsed, searched).</summary>
        public event EventHandler VisibleNodesChanged;

        public int ID { get; set; }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged();
            }
        }

        public TreeNode Parent { get; private set; }

        public IReadOnlyList<TreeNode> Children => children;

        /// <summary>-1 for the root, 0 for its children, and so on.</summary>
        public int Depth => Parent == null ? -1 : Parent.Depth + 1;

        public bool IsExpandable => children.Count > 0;

        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                if (isExpanded == value)
                    return;
                isExpanded = value;
                OnPropertyChanged();
                Root.VisibleNodesChanged?.Invoke(Root, EventArgs.Empty);
            }
        }

        public TreeNode Root => Parent == null ? this : Parent.Root;

        /// <summary>The search the tree is filtered by; null or blank when it is not searched.</summary>
        public string CurrentSearchString => Root.searchString;

        public void AddChild(TreeNode child)
        {
            child.Parent?.children.Remove(child);
            child.Parent = this;
            children.Add(child);
        }

        /// <summary>Expands a collapsed node and collapses an expanded one.</summary>
        public void OnExpand()
        {
            IsExpanded = !IsExpanded;
        }

        /// <summary>Tells the root that this node was clicked.</summary>
        public void OnClicked(object parameter)
        {
            Root.DescendantClicked?.Invoke(Root, this);
        }

        /// <summary>
        /// Filters the tree: a node is shown when its title holds every word of the text (case
        /// ignored), or when one of its descendants does; such nodes show their matching children
        /// whether expanded or not. Blank text shows the tree as expanded by the user.
        /// </summary>
        public void PerformSearch(string text)
        {
            var root = Root;
            root.searchString = string.IsNullOrWhiteSpace(text) ? null : text;
            foreach (var node in root.Descendants())
                node.OnPropertyChanged(nameof(CurrentSearchString));
            root.VisibleNodesChanged?.Invoke(root, EventArgs.Empty);
        }

        /// <summary>The nodes a TreeView shows, in order, below this node.</summary>
        public List<TreeNode> VisibleNodes()
        {
            var nodes = new List<TreeNode>();
            AddVisible(nodes, CurrentSearchString?.ToLower().Split(new char[0], StringSplitOptions.RemoveEmptyEntries));
            return nodes;
        }

        void AddVisible(List<TreeNode> nodes, string[] words)
        {
            foreach (var child in children)
            {
                if (words == null)
                {
                    nodes.Add(child);
                    if (child.IsExpanded)
                        child.AddVisible(nodes, null);
                }
                else if (child.Matches(words) || child.Descendants().Any(d => d.Matches(words)))
                {
                    nodes.Add(child);
                    child.AddVisible(nodes, words);
                }
            }
        }

        bool Matches(string[] words)
        {
            var lower = (Title ?? "").ToLower();
            return words.All(lower.Contains);
        }

        IEnumerable<TreeNode> Descendants() => children.SelectMany(c => new[] { c }.Concat(c.Descendants()));

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
