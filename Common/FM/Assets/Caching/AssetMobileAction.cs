namespace FM.Assets.Caching
{
    /// <summary>
    /// What the user can do from an asset's report and action menu. The report names its actions
    /// after what it opens (AddEnergyMeasurement, ViewAssetHistory, ...), the action menu after the
    /// label it shows (CreateReadings, WorkOrderHistory, ...): both names stand for one action.
    /// </summary>
    public enum AssetMobileAction
    {
        Unknown,
        EditAsset,
        DeleteAsset,
        CreateWorkOrder,
        CreateSpaceTicket,
        CreateReadings,
        WorkOrderHistory,
        UpcomingWorkOrders,
        RecurringWorkOrders,
        ServiceAgreements,
        Edit = EditAsset,
        AddEnergyMeasurement = CreateReadings,
        AddHelpTicket = CreateSpaceTicket,
        AddPreventiveMaintenance = CreateWorkOrder,
        ViewAssetHistory = WorkOrderHistory,
        ViewAssetUpcoming = UpcomingWorkOrders,
        ViewRecurringWorkOrders = RecurringWorkOrders,
        ViewAssetServiceAgreements = ServiceAgreements
    }
}
