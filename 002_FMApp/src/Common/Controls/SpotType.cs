/*
 * Declares SpotType with two values, Location and Camera, starting at zero.
 */
namespace FMApp.Common.Controls
{
  public enum SpotType
  {
    Location,
    Camera
  }
}
