using Calbedex.Shared.Geometry2D;
using FM.Common.Caching;

namespace FM.Common.Views
{
    /// <summary>What a location page hands back: a building, or a lot and a point on the map.</summary>
    public class SelectedLocation
    {
        public Building SelectedBuilding { get; set; }
        public Lot SelectedLot { get; set; }
        public Double2? SelectedPosition { get; set; }
    }
}
