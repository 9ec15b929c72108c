using System;

namespace Common.BimEngine
{
    /// <summary>Field of view and zoom: zoom is 1 / tan(fov / 2), so halving the zoom widens the view.</summary>
    public static class Viewing
    {
        public static double FovToZoom(double fov) => 1 / Math.Tan(fov / 2);

        public static double ZoomToFov(double zoom) => 2 * Math.Atan(1 / zoom);
    }
}
