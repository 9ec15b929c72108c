using System.Collections.Generic;
using System.Linq;
using Calbedex.Shared.Algo;
using Calbedex.Shared.Geometry3D;
using Calbedex.Shared.Rendering;

namespace Common.BimEngine
{
    /// <summary>
    /// The scene a 3D or AR view draws: the model's nodes and how each is shown (hidden, marked,
    /// cut away). Drawing uploads nodes to the GPU; picking finds the nearest shown node on a ray.
    /// </summary>
    public class RenderEngine
    {
        List<SlimNode> nodes = new List<SlimNode>();

        public List<SlimNode> Nodes
        {
            get => nodes;
            set => nodes = value ?? new List<SlimNode>();
        }

        public HashSet<int> Hidden { get; } = new HashSet<int>();

        /// <summary>The highlighted element; 0 for none.</summary>
        public int Marked { get; set; }

        /// <summary>Nodes lying wholly above this height are cut away; null for no cut.</summary>
        public double? CutHeight { get; set; }

        public IEnumerable<SlimNode> ShownNodes => nodes.Where(n => !Hidden.Contains(n.ID) && !(n.Min.Y > CutHeight));

        /// <summary>Draws a frame: every shown node ends up on the GPU.</summary>
        public int Draw()
        {
            var shown = ShownNodes.ToList();
            shown.ForEach(n => n.OnGPU = true);
            return shown.Count;
        }

        public void DisposeGPUBuffers()
        {
            nodes.ForEach(n => n.OnGPU = false);
        }

        /// <summary>The nearest shown node the ray meets, and where; null when it meets none.</summary>
        public SlimNode Pick(Double3 origin, Double3 direction, out Double3 position)
        {
            SlimNode nearest = null;
            var distance = double.MaxValue;
            foreach (var node in ShownNodes)
            {
                var t = Intersection.RayBox(origin, direction, node.Min, node.Max);
                if (t < distance)
                {
                    distance = t.Value;
                    nearest = node;
                }
            }
            position = nearest == null ? default(Double3) : origin + direction * distance;
            return nearest;
        }
    }
}
