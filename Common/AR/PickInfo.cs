using Calbedex.Shared.Geometry3D;

namespace Common.AR
{
    /// <summary>A model element picked in AR and the point on it, in render space.</summary>
    public class PickInfo
    {
        public int ID { get; set; }
        public Double3 Position { get; set; }
    }
}
