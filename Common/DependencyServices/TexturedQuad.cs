namespace Common.DependencyServices
{
    /// <summary>A screen rectangle (x, y in clip space, -1 to 1) and the texture window drawn into it (u, v in radians of the panorama).</summary>
    public class TexturedQuad
    {
        public int x1, x2, y1, y2;
        public float u1, u2, v1, v2;
        public Texture texture;
    }
}
