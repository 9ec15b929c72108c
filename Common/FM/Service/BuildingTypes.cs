using System.Collections.Generic;

namespace FM.Service
{
    /// <summary>A building as the service lists it.</summary>
    public class BuildingInfo
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public string AlternativeName { get; set; }
        public string Address { get; set; }
        public int EstateMasterID { get; set; }
        public string EstateName { get; set; }
        public string LocationName { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>The building's id on the BIM side; 0 or less when it has no model.</summary>
        public int BIM_BuildingBaseID { get; set; }
        public bool Has3D { get; set; }
        public List<int> RelatedContactPersonMasterIDs { get; set; }
        public List<int> RelatedSuppliersContactPersonMasterIDs { get; set; }
        public List<LayerDataMobile> LayerData { get; set; }
    }

    /// <summary>The live counts and contacts of the building page.</summary>
    public class BuildingPageInfo
    {
        public string PhotoUrl { get; set; }
        public int RelatedAssets { get; set; }
        public int RelatedWorkOrders { get; set; }
        public int RelatedOverdueWorkOrders { get; set; }
        public int RelatedNewTickets { get; set; }
        public List<int> RelatedContactPersonMasterIDs { get; set; }
        public List<int> RelatedSuppliersContactPersonMasterIDs { get; set; }
    }

    /// <summary>The building with its layer data, as the edit form loads it.</summary>
    public class BuildingReport
    {
        public BuildingInfo Building { get; set; }
    }

    public enum BuildingActionEnum
    {
        EditBuilding = 1
    }

    public class FloorInfo
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public int BuildingMasterId { get; set; }
        public int FloorNumber { get; set; }
        public List<int> DrawingMasterIds { get; set; }
        public DrawingFormatTypeEnum DrawingType { get; set; }
        /// <summary>The floor's height in the BIM model, for model drawings.</summary>
        public double? BIMLevelHeight { get; set; }
    }

    public class LotMobile
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public int EstateMasterID { get; set; }
        public string EstateName { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class MobileEstate
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
    }
}
