/*
 * Enumerates four asset-related list kinds, with History as the zero value.
 */
namespace FMApp.Assets.Views
{
  public enum AssetRelatedObjectsListType
  {
    History,
    Upcoming,
    Recurring,
    ServiceAgreements
  }
}
