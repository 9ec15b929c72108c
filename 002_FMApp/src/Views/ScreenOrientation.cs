/*
 * Lists screen orientations, with Unknown as the first, zero value.
 */
namespace FMApp.Views
{

  public enum ScreenOrientation
  {
    Unknown,
    Portrait,
    Landscape
  }
}
