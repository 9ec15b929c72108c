using FM.Common.Caching;

namespace FM.Common.Models
{
    /// <summary>
    /// What the location map builds its entries from (Any, Building, Lot, BuildingOrLot: the view
    /// model) and what a tap on it selects (Positions, Buildings, Lots, ClickableSigns: the page).
    /// The picker names are the callers' words for one of those two pairs.
    /// </summary>
    public enum SelectLocationType
    {
        Any,
        Building,
        Lot,
        BuildingOrLot,
        Positions = Any,
        Buildings = Building,
        Lots = Lot,
        ClickableSigns = BuildingOrLot,
        /// <summary>A building for a placement.</summary>
        SelectBuilding = Building,
        /// <summary>A building for an asset, which then has no room.</summary>
        BuildingWithoutRoom = Building,
        /// <summary>A lot, or a free point on the map.</summary>
        SelectLot = Lot,
        All = Lot,
        /// <summary>A point shown or picked on the bare map.</summary>
        MapPoint = Any,
        OnlyMap = Any
    }

    /// <summary>How a location page picks, colours and frames its map entries.</summary>
    public class SelectLocationPageSettings
    {
        public SelectLocationType Type { get; }
        public LocationContext LocationContext { get; }

        public SelectLocationPageSettings(SelectLocationType type, LocationContext locationContext = LocationContext.None)
        {
            Type = type;
            LocationContext = locationContext;
        }

        /// <summary>Packed ARGB; 0x99 alpha leaves the map readable under the fills.</summary>
        public uint BuildingColor => 0x990077CC;
        public uint SelectedBuildingColor => 0x99FF0000;
        public uint LotColor => Type == SelectLocationType.Lots ? 0x6600AA44u : 0x3300AA44u;
        public uint SelectedLotColor => 0x99FF8800;

        /// <summary>Lots are named under the picked point only where lots are picked.</summary>
        public bool ShowSelectedLotName => Type == SelectLocationType.Lots;

        /// <summary>A picked building fills the view; a picked lot keeps the view on the picked point.</summary>
        public bool ZoomToBoundsForBuilding => true;
        public bool ZoomToBoundsForLot => Type != SelectLocationType.Lots;
    }
}
