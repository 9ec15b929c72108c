/*
 * Declares the data shapes exchanged with the service for assets, products, meters and readings.
 * They are plain property bags with no behaviour: lists stay null unless set, and unset
 * coordinates are NaN.
 */
using System;
using System.Collections.Generic;

namespace FM.Service
{
    /// <summary>An asset (building part) with its placement, classification and, for a meter, its meter.</summary>
    public class AssetMobile
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The UniqueID of the model element the asset is.</summary>
        public string ExternalID { get; set; }
        /// <summary>What the app asks of the server when it sends the asset.</summary>
        public AssetActionEnum Action { get; set; }
        public int ClassificationMasterID { get; set; }
        /// <summary>
        /// These lists are null on a plain new instance. RpcUtilities.GetNewAsset creates them for
        /// new assets.
        /// </summary>
        public List<int> DisciplineMasterIDs { get; set; }
        public int RelatedLotMasterID { get; set; }
        public int RelatedBuildingMasterID { get; set; }
        public string BuildingName { get; set; }
        public int RelatedFloorMasterID { get; set; }
        public int RelatedRoomMasterID { get; set; }
        public string RoomName { get; set; }
        public int RelatedDrawingMasterID { get; set; }
        /// <summary>
        /// NaN, not 0, marks a coordinate as not set, so an unplaced asset differs from one at 0,0.
        /// Test it with double.IsNaN, because NaN never equals itself.
        /// </summary>
        public double MapX { get; set; } = double.NaN;
        public double MapY { get; set; } = double.NaN;
        public double Latitude { get; set; } = double.NaN;
        public double Longitude { get; set; } = double.NaN;
        /// <summary>
        /// This flag is kept separately from the coordinates themselves.
        /// </summary>
        public bool PlacementChanged { get; set; }
        public PlacementImages PlacementImages { get; set; }
        public int ProductMasterID { get; set; }
        public ProductMobile Product { get; set; }
        /// <summary>
        /// Null means the date is not set.
        /// </summary>
        public DateTime? InstallationDate { get; set; }
        public DateTime? WarrantyStartDate { get; set; }
        public DateTime? WarrantyEndDate { get; set; }
        /// <summary>
        /// This stays null unless set.
        /// </summary>
        public MeterMobile Meter { get; set; }
        public List<LayerDataMobile> LayerData { get; set; }
        public List<MobilePhoto> Photos { get; set; }
        public HelpdeskObjectInfo HelpdeskObject { get; set; }
        public bool HasUpcomingTasks { get; set; }
        public bool HasCompletedTasks { get; set; }
        public bool HasRecurringWorkOrders { get; set; }
        public bool HasServiceAgreements { get; set; }
    }

    /// <summary>
    /// Save is the value 0, so an asset whose Action was never set is a save.
    /// </summary>
    public enum AssetActionEnum
    {
        Save,
        Delete
    }

    /// <summary>Which assets a list or folder count covers; 0 means any.</summary>
    public class AssetFilter
    {
        public int BuildingMasterId { get; set; }
        public int FloorMasterId { get; set; }
        public int RoomMasterId { get; set; }
        public int ClassificationMasterID { get; set; }
        /// <summary>
        /// The filter carries both the classification id and its code.
        /// </summary>
        public string ClassificationCode { get; set; }
    }

    /// <summary>A classification with the number of assets the filter finds in it.</summary>
    public class AssetFolder
    {
        public int ClassificationMasterId { get; set; }
        public string ClassificationCode { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The count depends on the AssetFilter used.
        /// </summary>
        public int Count { get; set; }
    }

    public class AssetListItem
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>A building part as the pickers list it.</summary>
    public class AssetItem
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public string Classification { get; set; }
        public string Placement { get; set; }
        public HelpdeskObjectInfo HelpdeskInfo { get; set; }
    }

    public class ProductMobile
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public int Warranty { get; set; }
    }

    public class ProductFilter
    {
        public string ClassificationCode { get; set; }
    }

    public class ProductListItem
    {
        public int MasterID { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public int Warranty { get; set; }
    }

    public class MeterMobile
    {
        public int MasterID { get; set; }
        public string MeterNumber { get; set; }
        public string MeterType { get; set; }
        public string DeliveryID { get; set; }
        /// <summary>False once the meter has been replaced.</summary>
        public bool IsActive { get; set; }
        /// <summary>
        /// Undefined, the value 0, is what a meter gets when no unit is set.
        /// </summary>
        public EnergyMobileUnitEnum Unit { get; set; }
        /// <summary>The value at which the meter starts again from 0.</summary>
        public double? OverflowValue { get; set; }
        public DateTime? LatestMeasurementDate { get; set; }
        /// <summary>
        /// Both values are null when the meter has no reading yet.
        /// </summary>
        public double? LatestMeasurementValue { get; set; }
    }

    /// <summary>A reading of a meter.</summary>
    public class MeasurementMobile
    {
        public int MeterMasterID { get; set; }
        /// <summary>
        /// MeasurementDate is not nullable; unlike the meter's latest values, a reading always has
        /// a date and a value.
        /// </summary>
        public DateTime MeasurementDate { get; set; }
        public double MeasurementValue { get; set; }
    }

    public enum EnergyMobileUnitEnum
    {
        /// <summary>
        /// Undefined is 0, the default of a new meter.
        /// </summary>
        Undefined,
        Kwh,
        Mwh,
        M3Water,
        M3Gas,
        LiterOil,
        /// <summary>
        /// The long names share values with the short ones; KiloWattHours equals Kwh. Enum.Parse
        /// accepts either name, but turning the value into text may give either name.
        /// </summary>
        KiloWattHours = Kwh,
        MegaWattHours = Mwh,
        CubicMeterWater = M3Water,
        CubicMeterNaturalGas = M3Gas
    }
}
