/*
 * Declares a single-method contract to show DrawingHierarchyItem entries, taking a per-item string
 * function, a BimSelection callback and an optional selectedPath.
 */
using System;
using System.Collections.Generic;
using BIMProxy;

namespace FMApp.DependencyServices

{
  public interface IDrawingHierarchy
  {
    void ShowHierarchy(List<DrawingHierarchyItem> drawingHierarchy, object opener, Func<DrawingHierarchyItem,string> itemToCount, Action<BimSelection> callback, List<DrawingHierarchyItem> selectedPath = null);
  }
}
