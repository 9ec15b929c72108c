using Calbedex.Shared.Geometry3D;
using Newtonsoft.Json;

namespace Calbedex.Shared.Rendering
{
    /// <summary>One element of a model scene: its ID (the render colour the service knows it by) and its bounds in render space.</summary>
    public class SlimNode
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public Double3 Min { get; set; }
        public Double3 Max { get; set; }

        /// <summary>Whether the node's geometry is loaded on the GPU.</summary>
        [JsonIgnore]
        public bool OnGPU { get; set; }

        public Double3 Center => (Min + Max) / 2;

        /// <summary>A copy without GPU data, for another engine to upload on its own.</summary>
        public SlimNode CloneNoGPU() => new SlimNode { ID = ID, Name = Name, Min = Min, Max = Max };
    }
}
