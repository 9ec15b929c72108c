/*
 * Turns a list of hierarchical drawing items into a tree of DrawingTreeNode objects under an
 * untitled root, walking each item and its children recursively. Only a drawing whose DrawingID
 * equals the given master id is marked selected. Every ancestor of a selected or expanded node is
 * expanded, so the selection is in view when the tree opens. An optional counting function
 * supplies a number shown as each node's detail. With a null or empty list the root stays null and
 * the no-data text is shown instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;
using FMApp.Common.Models;
using FMApp.Common.Views;

namespace FMApp.Common.ViewModels
{
    /// <summary>
    /// The drawing hierarchy of a building as a tree: levels and groups expand, drawings and level
    /// cuts are picked. The open drawing is marked and its branch expanded.
    /// </summary>
    public class DrawingSelectionTreeViewModel : ViewModelBase
    {
        public Building Building { get; }
        public DrawingTreeNode DrawingDrawingTreeRoot { get; }

        readonly int selectedDrawingMasterID;
        /// <summary>
        /// May be null; every count is then taken as 0.
        /// </summary>
        readonly Func<HierarchicalDrawingItem, int> itemToCount;

        public DrawingSelectionTreeViewModel(List<HierarchicalDrawingItem> items, int selectedDrawingMasterID, Building building, Func<HierarchicalDrawingItem, int> itemToCount)
        {
            PageTitle = L.T("Select drawing");
            Building = building;
            this.selectedDrawingMasterID = selectedDrawingMasterID;
            this.itemToCount = itemToCount;
            if (items != null && items.Count > 0)
            {
                // Only the root's children carry items; the root itself has an empty title.
                DrawingDrawingTreeRoot = new DrawingTreeNode { Title = "" };
                foreach (var item in items)
                    DrawingDrawingTreeRoot.AddChild(Node(item));
            }
            NoData = DrawingDrawingTreeRoot == null;
            NoDataText = L.T("No floor plans");
            SetStatusChanged();
        }

        DrawingTreeNode Node(HierarchicalDrawingItem item)
        {
            // Drawings and level cuts get the drawing icon, and every other type gets the folder
            // icon.
            var picked = item.Type == DrawingHierarchyType.Drawing || item.Type == DrawingHierarchyType.LevelCut;
            var node = new DrawingTreeNode
            {
                Title = string.IsNullOrEmpty(item.Label) ? item.Header : item.Label,
                DataObject = item,
                IsSelected = item.Type == DrawingHierarchyType.Drawing && item.DrawingID == selectedDrawingMasterID,
                IconFileName = picked ? "Drawing.png" : "Folder.png"
            };
            var count = itemToCount?.Invoke(item) ?? 0;
            // Detail prefers a positive count. Otherwise it shows the header only when a label
            // exists and differs from it, because the title already shows the label. Example: with
            // count 0, label "A" and header "B", the title is "A" and the detail is "B". With a
            // null label, the title falls back to the header and there is no detail.
            node.Detail = count > 0 ? count.ToString() : (item.Label != null && item.Header != item.Label ? item.Header : null);
            foreach (var child in item.Children ?? new List<HierarchicalDrawingItem>())
            {
                var childNode = Node(child);
                node.AddChild(childNode);
                // Each child is fully built before this check, so a selected drawing deep in the
                // tree expands every level above it.
                if (childNode.IsSelected || childNode.IsExpanded)
                    node.IsExpanded = true;
            }
            return node;
        }
    }
}
