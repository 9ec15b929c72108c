namespace Calbedex.Shared.Geometry2D
{
    /// <summary>A whole-number size or position, e.g. a view size in pixels.</summary>
    public struct Int2
    {
        public int X;
        public int Y;

        public Int2(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
