using Common.DependencyServices;

namespace Common.Resources
{
    /// <summary>
    /// The icons drawn on drawings, embedded in this library as "Common.Resources.{Type}.png".
    /// </summary>
    public static class ResourceManager
    {
        public enum Type
        {
            RoomIndicator,
            Camera,
            RoomBimAccess,
            LocationIndicator,
            RedSpot,
            ZsHotspot,
            Arrow,
            DefaultMarker,
            // The chosen location is shown with the location indicator, and the 3D view's place with the camera,
            // which turns with the 3D view.
            FMLocation = LocationIndicator,
            Point3DSelector = Camera
        }

        public static string ResourceName(Type type) => "Common.Resources." + type + ".png";

        public static Texture CreateTexture(IRenderer renderer, Type type)
        {
            var name = ResourceName(type);
            using (var stream = typeof(ResourceManager).Assembly.GetManifestResourceStream(name))
                return renderer.CreateTexture(stream, name);
        }

        /// <summary>The side, in screen units, the icon is drawn with.</summary>
        public static double GetTextureSize(Type type)
        {
            switch (type)
            {
                case Type.Camera:
                case Type.LocationIndicator:
                    return 48;
                case Type.RedSpot:
                case Type.Arrow:
                    return 24;
                default:
                    return 32;
            }
        }
    }
}
