using System;
using System.Collections.Generic;
using System.Linq;
using Calbedex.Shared.Geometry2D;
using Common.BitmapFont;
using TileEngine.TileProvider;

namespace Common.Overlay
{
    /// <summary>
    /// Text labels at map positions, drawn at a fixed size on screen and centred on their origin.
    /// Labels outside the view (ViewSize, in view units) are not drawn.
    /// </summary>
    public class TextSignOverlayElement : OverlayElementBase
    {
        class Sign
        {
            public string Text;
            public Double2 Origin;
            public uint Color;
        }

        readonly List<Sign> signs = new List<Sign>();

        public TextSignOverlayElement(TileProviderBase provider, FontAtlas font)
            : base(provider)
        {
            Font = font;
        }

        public FontAtlas Font { get; }

        /// <summary>The view's size in view units.</summary>
        public Int2 ViewSize { get; set; }

        public TextDrawingMode DrawingMode { get; set; } = TextDrawingMode.Batched;

        public void AddSign(string text, Double2 origin, uint color)
        {
            signs.Add(new Sign { Text = text ?? "", Origin = origin, Color = color });
        }

        /// <summary>True when the position is on a label that is drawn.</summary>
        public override bool ContainsPoint(Double2 mapPosition, double pixelScale)
        {
            if (Render == null)
            {
                return false;
            }
            var point = Render.MapToCanvasSpace(mapPosition);
            return DrawnSigns(pixelScale).Any(s => Covers(s, point, pixelScale));
        }

        public override IEnumerable<string> Describe(double pixelScale)
        {
            return Render == null
                ? Enumerable.Empty<string>()
                : DrawnSigns(pixelScale).Select(s => $"sign \"{s.Text}\" at {Render.ViewPoint(s.Origin, pixelScale)}");
        }

        IEnumerable<Sign> DrawnSigns(double pixelScale)
        {
            if (!Visible || DrawingMode == TextDrawingMode.Disabled)
            {
                return Enumerable.Empty<Sign>();
            }
            // A view not laid out yet (no positive size) shows every sign.
            return signs.Where(s =>
            {
                var canvas = Render.MapToCanvasSpace(s.Origin);
                return ViewSize.X <= 0 || ViewSize.Y <= 0
                    || canvas.X >= 0 && canvas.Y >= 0 && canvas.X <= ViewSize.X * pixelScale && canvas.Y <= ViewSize.Y * pixelScale;
            });
        }

        bool Covers(Sign sign, Double2 point, double pixelScale)
        {
            var offset = point - Render.MapToCanvasSpace(sign.Origin);
            return Math.Abs(offset.X) <= Font.MeasureWidth(sign.Text) * pixelScale / 2
                && Math.Abs(offset.Y) <= Font.LineHeight * pixelScale / 2;
        }
    }
}
