using System.Collections.Generic;

namespace FM.Service
{
    public class RoomMobile
    {
        public int MasterID { get; set; }
        /// <summary>Number and name together, as lists show the room.</summary>
        public string Name { get; set; }
        public string RoomName { get; set; }
        public string RoomNumber { get; set; }
        public int BuildingMasterId { get; set; }
        public int FloorMasterId { get; set; }
        public string FloorText { get; set; }
        public string AreaText { get; set; }
        public string CategoryText { get; set; }
        public string AssetCountText { get; set; }
        public uint Color { get; set; }
        public List<LayerDataMobile> LayerData { get; set; }
    }

    /// <summary>One page of rooms.</summary>
    public class RoomsResponse
    {
        public List<RoomMobile> Rooms { get; set; }
        public int PageNumber { get; set; }
        public bool IsLastPage { get; set; }
    }

    /// <summary>A label and value of an object's layer data, as the info page lists them.</summary>
    public class LayerDataPair
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>The value of one layer field on an object.</summary>
    public class LayerDataMobile
    {
        public int LayerFieldMasterID { get; set; }
        public string TextValue { get; set; }
    }

    /// <summary>A user-defined field of an object type.</summary>
    public class LayerFieldMobile
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public CalbedexFmObjectTypeEnum ObjectType { get; set; }
        public LayerFieldTypeEnum LayerFieldType { get; set; }
        public bool IsObligatory { get; set; }
    }

    public enum LayerFieldTypeEnum
    {
        Text,
        Number,
        Date,
        Photo
    }

    public class DisciplineMobile
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A node of the classification tree (ParentMasterID 0 at the top) with the layer fields its assets carry.</summary>
    public class ClassificationMobile
    {
        public int MasterID { get; set; }
        public int ParentMasterID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsMeter { get; set; }
        public bool ShowProducts { get; set; }
        public bool ShowWarranty { get; set; }
        public List<int> LayerFieldMasterIDs { get; set; }
    }

    /// <summary>An image registered at a place on a drawing.</summary>
    public class ImageRegistrationMobile
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Is3D { get; set; }
        public byte[] Photo { get; set; }
        public double MapX { get; set; }
        public double MapY { get; set; }
        public int RelatedBuildingMasterID { get; set; }
        public int RelatedFloorMasterID { get; set; }
        public int RelatedRoomMasterID { get; set; }
    }
}
