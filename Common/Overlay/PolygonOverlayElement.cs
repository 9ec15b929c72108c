using System.Collections.Generic;
using System.Linq;
using Calbedex.Shared.Algo;
using Calbedex.Shared.Geometry2D;
using Common.DependencyServices;
using TileEngine.TileProvider;

namespace Common.Overlay
{
    /// <summary>A filled area given as a triangle list: every three points are one triangle.</summary>
    public class PolygonOverlayElement : OverlayElementBase
    {
        /// <param name="outline">Also draw the triangles' outer edges.</param>
        /// <param name="fill">A texture to fill with instead of the plain colour.</param>
        public PolygonOverlayElement(TileProviderBase provider, List<Double2> triangles, bool outline = false, Texture fill = null)
            : base(provider)
        {
            Triangles = triangles;
            Outline = outline;
            Fill = fill;
        }

        public List<Double2> Triangles { get; }
        public bool Outline { get; }
        public Texture Fill { get; }

        /// <summary>Packed ARGB colour.</summary>
        public uint Color { get; set; } = 0xFF000000;

        /// <summary>Whether the outline width grows with the zoom or stays the same on screen.</summary>
        public bool ScaleWithZoom { get; set; }

        /// <summary>Hidden polygons are still hit: a room is found by its outline whether shown or not.</summary>
        public override bool ContainsPoint(Double2 mapPosition, double pixelScale)
        {
            for (var i = 0; i + 2 < Triangles.Count; i += 3)
            {
                if (Intersection.PointInTriangle(mapPosition, Triangles[i], Triangles[i + 1], Triangles[i + 2]))
                {
                    return true;
                }
            }
            return false;
        }

        public override IEnumerable<string> Describe(double pixelScale)
        {
            if (!Visible || Render == null || Triangles.Count == 0)
            {
                yield break;
            }
            var center = Triangles.Aggregate(default(Double2), (sum, p) => sum + p) / Triangles.Count;
            yield return $"area #{Color:X8} around {Render.ViewPoint(center, pixelScale)}";
        }
    }
}
