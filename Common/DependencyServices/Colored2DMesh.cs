using Calbedex.Shared.Geometry2D;

namespace Common.DependencyServices
{
    /// <summary>Triangles with optional texture coordinates, one per vertex.</summary>
    public class Colored2DMesh : Colored2DMeshBase
    {
        public Float2[] TriangleVertices { get; set; }
        public Float2[] TextureCoords { get; set; }
        public Texture Texture { get; set; }
    }
}
