using System;

namespace Calbedex.Shared.Geometry2D
{
    /// <summary>A single-precision 2D vector, as the renderer's meshes take them.</summary>
    public struct Float2
    {
        public float X;
        public float Y;

        public Float2(float x, float y)
        {
            X = x;
            Y = y;
        }

        /// <summary>Turns this vector in place by angle radians, counter-clockwise.</summary>
        public void Rotate(float angle)
        {
            var cos = (float)Math.Cos(angle);
            var sin = (float)Math.Sin(angle);
            var x = X * cos - Y * sin;
            Y = X * sin + Y * cos;
            X = x;
        }

        public static Float2 operator +(Float2 a, Float2 b) => new Float2(a.X + b.X, a.Y + b.Y);
        public static Float2 operator -(Float2 a, Float2 b) => new Float2(a.X - b.X, a.Y - b.Y);
    }
}
