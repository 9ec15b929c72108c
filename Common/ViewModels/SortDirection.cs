/*
 * Sort order for view-model lists, with the same values as WorkOrderFolderSortDirectionEnum.
 */
namespace Common.ViewModels
{
    public enum SortDirection
    {
        Ascending,
        Descending
    }
}
