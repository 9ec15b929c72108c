using System;
using Calbedex.Shared.Geometry3D;

namespace Common.BimEngine
{
    /// <summary>Where a viewer starts looking from: eye (render space), heading, pitch and field of view, plus the model's render offset.</summary>
    public class ViewController
    {
        public Double3 EyePos { get; set; }
        public Double3 RenderOffset { get; set; }
        public double Heading { get; set; }
        public double Pitch { get; set; }
        public double FieldOfViewY { get; set; } = Math.PI / 3;

        public Camera CreateCamera() => new Camera { EyePos = EyePos, Heading = Heading, Pitch = Pitch, FieldOfViewY = FieldOfViewY };
    }
}
