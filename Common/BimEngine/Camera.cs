using System;
using Calbedex.Shared.Geometry3D;

namespace Common.BimEngine
{
    /// <summary>
    /// A first-person camera in render space. Heading 0 looks along -Z and grows towards -X
    /// (heading π looks along +Z); pitch is up from the horizon.
    /// </summary>
    public class Camera
    {
        public Double3 EyePos { get; set; }
        public double Heading { get; set; }
        public double Pitch { get; set; }

        /// <summary>The vertical field of view in radians.</summary>
        public double FieldOfViewY { get; set; } = Math.PI / 3;

        public Double3 GetViewDirection()
        {
            return new Double3(-Math.Sin(Heading) * Math.Cos(Pitch), Math.Sin(Pitch), -Math.Cos(Heading) * Math.Cos(Pitch));
        }

        /// <summary>Turns the camera to look along the direction.</summary>
        public void SetViewDirection(Double3 direction)
        {
            direction = direction.Normalized();
            Heading = Math.PI + Math.Atan2(direction.X, direction.Z);
            Pitch = Math.Asin(Math.Max(-1, Math.Min(1, direction.Y)));
        }

        /// <summary>
        /// The direction of the ray through a point of a view of the given size (view units, origin
        /// top left).
        /// </summary>
        public Double3 RayThrough(double x, double y, double width, double height)
        {
            var forward = GetViewDirection();
            var right = forward.Cross(new Double3(0, 1, 0)).Normalized();
            var up = right.Cross(forward);
            var tanHalf = Math.Tan(FieldOfViewY / 2);
            var nx = (2 * x / width - 1) * tanHalf * width / height;
            var ny = (1 - 2 * y / height) * tanHalf;
            return (forward + right * nx + up * ny).Normalized();
        }
    }
}
