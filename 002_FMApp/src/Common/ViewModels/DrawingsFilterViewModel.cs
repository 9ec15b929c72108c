/*
 * Holds three enums: Mode (five values), FilterType (three) and ViewMode (List or Drawing).
 */
namespace FMApp.Common.ViewModels
{
  public enum Mode
  {
    ViewRegistrations,
    ViewLocation,
    SelectLocation,
    FreeBim,
    ScreenCapture
  }
  public enum FilterType
  {
    AssetFilter,
    WorkOrderFilter,
    DrawingFilter
  }
  public enum ViewMode
  {
    List,
    Drawing
  }
}
