namespace Common.BitmapFont
{
    /// <summary>A fixed-width bitmap font: every glyph is GlyphWidth by LineHeight view units.</summary>
    public class FontAtlas
    {
        public FontAtlas(double glyphWidth, double lineHeight)
        {
            GlyphWidth = glyphWidth;
            LineHeight = lineHeight;
        }

        public double GlyphWidth { get; }
        public double LineHeight { get; }

        public double MeasureWidth(string text) => (text?.Length ?? 0) * GlyphWidth;
    }
}
