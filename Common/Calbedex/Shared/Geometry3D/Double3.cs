/*
 * Holds a 3D point or vector of doubles with the usual vector arithmetic, dot and cross products,
 * length and normalization, value equality and an invariant text form; XZ drops the height to give
 * the 2D ground-plane point.
 */
using System;
using Calbedex.Shared.Geometry2D;

namespace Calbedex.Shared.Geometry3D
{
    /// <summary>A point or vector in model (world) space; Y is up.</summary>
    public struct Double3 : IEquatable<Double3>
    {
        public double X;
        public double Y;
        public double Z;

        public Double3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>The ground-plane part: (X, Z).</summary>
        public Double2 XZ => new Double2(X, Z);

        public double Dot(Double3 o) => X * o.X + Y * o.Y + Z * o.Z;

        /// <summary>
        /// Right-handed cross product: (1, 0, 0) crossed with (0, 1, 0) gives (0, 0, 1).
        /// </summary>
        public Double3 Cross(Double3 o) => new Double3(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

        public double Length() => Math.Sqrt(Dot(this));

        public Double3 Normalized()
        {
            var length = Length();
            // A zero vector has length 0 and is returned as is, so the result never holds NaN from
            // a division by zero.
            return length > 0 ? this / length : this;
        }

        public static Double3 operator +(Double3 a, Double3 b) => new Double3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Double3 operator -(Double3 a, Double3 b) => new Double3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Double3 operator -(Double3 a) => new Double3(-a.X, -a.Y, -a.Z);
        public static Double3 operator *(Double3 a, double s) => new Double3(a.X * s, a.Y * s, a.Z * s);
        public static Double3 operator /(Double3 a, double s) => new Double3(a.X / s, a.Y / s, a.Z / s);

        /// <summary>
        /// double.Equals compares exactly, with no tolerance, and treats NaN as equal to NaN.
        /// </summary>
        public bool Equals(Double3 other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        public override bool Equals(object obj) => obj is Double3 other && Equals(other);
        public override int GetHashCode() => (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode();
        /// <summary>
        /// Up to three decimals with a dot in every culture: (1.23456, 0, -2) prints as "(1.235, 0,
        /// -2)".
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"({X:0.###}, {Y:0.###}, {Z:0.###})");
    }
}
