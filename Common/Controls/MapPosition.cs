using Calbedex.Shared.Geometry2D;
using FM.Common.Caching;

namespace Common.Controls
{
    /// <summary>Where a map looks: the position at the middle of the view and the zoom level.</summary>
    public class MapPosition
    {
        public MapPosition(Double2 center, double zoom)
        {
            Center = center;
            Zoom = zoom;
        }

        public Double2 Center { get; }
        public double Zoom { get; }
    }

    /// <summary>What a tap on the map chose: the entry under it, if any, and the tapped position.</summary>
    public class BuildingMapSelection
    {
        public MapEntry Entry { get; set; }
        public Double2? MapPosition { get; set; }
    }
}
