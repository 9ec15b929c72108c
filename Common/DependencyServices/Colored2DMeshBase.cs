namespace Common.DependencyServices
{
    /// <summary>A flat mesh drawn over a 2D view, in clip space.</summary>
    public abstract class Colored2DMeshBase
    {
        public enum PrimitiveTopology
        {
            TriangleList
        }

        public PrimitiveTopology Topology { get; set; }

        /// <summary>Packed ARGB colour the mesh is tinted with.</summary>
        public uint Color { get; set; }
    }
}
