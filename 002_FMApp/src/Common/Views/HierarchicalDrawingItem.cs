/*
 * Tree node data for drawing selection: a building, drawing or level cut entry, with its header,
 * label and nested children.
 */
using BIMProxy;
using Common.Utilities;
using FM.Service;
using System.Collections.Generic;


namespace FMApp.Common.Views
{
    public class HierarchicalDrawingItem
    {
        public int BuildingBaseID { get; set; }
        public int DrawingID { get; set; }
        public ViewDrawing Drawing { get; set; }
        public DrawingHierarchyType Type { get; set; }
        public string Header { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Nested entries; DrawingSelectionTreePage raises events only for Drawing and LevelCut
        /// types.
        /// </summary>
        public List<HierarchicalDrawingItem> Children { get; set; }

        //Used for levelcut hierachy type
        public string LevelExternalID { get; set; }
    }
}
