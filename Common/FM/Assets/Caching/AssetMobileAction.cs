namespace FM.Assets.Caching
{
    /// <summary>What the user can do from an asset's report and action menu.</summary>
    public enum AssetMobileAction
    {
        Unknown,
        Edit,
        EditAsset,
        DeleteAsset,
        CreateWorkOrder,
        CreateSpaceTicket,
        CreateReadings,
        AddEnergyMeasurement,
        AddHelpTicket,
        AddPreventiveMaintenance,
        WorkOrderHistory,
        UpcomingWorkOrders,
        RecurringWorkOrders,
        ServiceAgreements,
        ViewAssetHistory,
        ViewAssetUpcoming,
        ViewRecurringWorkOrders,
        ViewAssetServiceAgreements
    }
}
