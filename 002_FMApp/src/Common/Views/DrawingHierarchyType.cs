/*
 * Declares DrawingHierarchyType with six values and DrawingSelectionMode with FM or Field.
 */
namespace FMApp.Common.Views
{
  public enum DrawingHierarchyType
  {
    Building,
    Level,
    Drawing,
    Grouping,
    LevelCut,
    Infrastructure
  }

  public enum DrawingSelectionMode
  {
    FM,
    Field
  }
}
