using System;
using System.Globalization;
using System.Xml.Linq;
using Calbedex.Shared.Geometry2D;

namespace TileEngine.TileProvider
{
    /// <summary>
    /// A drawing cut into Zoomify tiles (TileGroup0/z-x-y.jpg under the base URL). The image
    /// properties give the image size and tile size; the map properties give the rectangle of
    /// drawing coordinates the image covers (MinX, MinY at the image's top left corner).
    /// </summary>
    public class ZoomifyTileProvider : TileProviderBase
    {
        readonly Double2 min;
        readonly Double2 max;

        ZoomifyTileProvider(string baseUrl, int tileSize, int maxZoom, Double2 min, Double2 max)
            : base(tileSize, maxZoom)
        {
            BaseUrl = baseUrl;
            this.min = min;
            this.max = max;
        }

        public string BaseUrl { get; }

        /// <summary>The larger side of the drawing rectangle: the side of the world square.</summary>
        double Side => Math.Max(max.X - min.X, max.Y - min.Y);

        public override Double2 DefaultCenter => (min + max) / 2;

        public override Double2 MapToWorld(Double2 map) => (map - min) / Side;

        public override Double2 WorldToMap(Double2 world) => min + world * Side;

        /// <param name="baseUrl">Where the tiles are, e.g. https://server.example/tiles/12</param>
        /// <param name="mapXML">&lt;MapProperties MinX MinY MaxX MaxY/&gt;</param>
        /// <param name="imageXML">&lt;IMAGE_PROPERTIES WIDTH HEIGHT TILESIZE/&gt;</param>
        public static TileProviderBase CreateFromProperties(string baseUrl, XElement mapXML, XElement imageXML)
        {
            var width = (int)Number(imageXML, "WIDTH");
            var height = (int)Number(imageXML, "HEIGHT");
            var tileSize = (int)Number(imageXML, "TILESIZE");
            // Level `levels` shows the image at full size: the number of halvings until the larger
            // side fits one tile (a 4096-wide image in 256 tiles gives 4). Views may zoom two
            // levels past it.
            var levels = 0;
            while ((long)tileSize << levels < Math.Max(width, height))
            {
                levels++;
            }
            var min = new Double2(Number(mapXML, "MinX"), Number(mapXML, "MinY"));
            var max = new Double2(Number(mapXML, "MaxX"), Number(mapXML, "MaxY"));
            return new ZoomifyTileProvider(baseUrl, tileSize, levels + 2, min, max);
        }

        static double Number(XElement element, string name)
        {
            var attribute = element.Attribute(name) ?? throw new FormatException($"{element.Name} has no {name}");
            return double.Parse(attribute.Value, CultureInfo.InvariantCulture);
        }
    }
}
