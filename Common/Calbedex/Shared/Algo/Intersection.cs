using System;
using System.Collections.Generic;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;

namespace Calbedex.Shared.Algo
{
    /// <summary>The hit tests the drawing, map and model views pick with.</summary>
    public static class Intersection
    {
        /// <summary>True when p lies inside triangle abc or on one of its edges, whatever the winding.</summary>
        public static bool PointInTriangle(Double2 p, Double2 a, Double2 b, Double2 c)
        {
            var d1 = Side(p, a, b);
            var d2 = Side(p, b, c);
            var d3 = Side(p, c, a);
            var hasNegative = d1 < 0 || d2 < 0 || d3 < 0;
            var hasPositive = d1 > 0 || d2 > 0 || d3 > 0;
            return !(hasNegative && hasPositive);
        }

        /// <summary>Even-odd rule: true when p lies inside the closed outline.</summary>
        public static bool PointInPolygon(Double2 p, IList<Double2> outline)
        {
            var inside = false;
            for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
            {
                var a = outline[i];
                var b = outline[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// The distance along the ray (origin + t * direction, t &gt;= 0) to where it enters the box
        /// min..max, or null when it misses the box.
        /// </summary>
        public static double? RayBox(Double3 origin, Double3 direction, Double3 min, Double3 max)
        {
            double near = 0, far = double.MaxValue;
            if (!Slab(origin.X, direction.X, min.X, max.X, ref near, ref far)
                || !Slab(origin.Y, direction.Y, min.Y, max.Y, ref near, ref far)
                || !Slab(origin.Z, direction.Z, min.Z, max.Z, ref near, ref far))
            {
                return null;
            }
            return near;
        }

        static double Side(Double2 p, Double2 a, Double2 b) => (p.X - b.X) * (a.Y - b.Y) - (a.X - b.X) * (p.Y - b.Y);

        static bool Slab(double origin, double direction, double min, double max, ref double near, ref double far)
        {
            if (Math.Abs(direction) < 1e-12)
            {
                return origin >= min && origin <= max;
            }
            var t1 = (min - origin) / direction;
            var t2 = (max - origin) / direction;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            return near <= far;
        }
    }
}
