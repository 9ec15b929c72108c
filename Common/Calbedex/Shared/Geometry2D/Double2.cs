/*
 * A mutable value type with component-wise arithmetic, a dot product, a length, and exact equality
 * on both coordinates with no tolerance. Every operator returns a new value. == and != go through
 * Equals, which on doubles treats NaN as equal to NaN, unlike the plain double == operator.
 */
using System;

namespace Calbedex.Shared.Geometry2D
{
    /// <summary>A point or vector in a plane: drawing (map) coordinates, canvas pixels or latitude/longitude.</summary>
    public struct Double2 : IEquatable<Double2>
    {
        public double X;
        public double Y;

        public Double2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double Dot(Double2 other) => X * other.X + Y * other.Y;

        /// <summary>
        /// For example, (3, 4) has length 5.
        /// </summary>
        public double Length() => Math.Sqrt(X * X + Y * Y);

        /// <summary>The squared distance between two points.</summary>
        public static double LengthSq(Double2 a, Double2 b)
        {
            // The squared distance avoids a square root: (1, 1) and (4, 5) differ by (-3, -4),
            // which gives 25.
            var d = a - b;
            return d.Dot(d);
        }

        public static Double2 operator +(Double2 a, Double2 b) => new Double2(a.X + b.X, a.Y + b.Y);
        public static Double2 operator -(Double2 a, Double2 b) => new Double2(a.X - b.X, a.Y - b.Y);
        public static Double2 operator *(Double2 a, double s) => new Double2(a.X * s, a.Y * s);
        public static Double2 operator *(double s, Double2 a) => a * s;
        /// <summary>
        /// Dividing by 0 follows double rules and gives infinities or NaN, never an exception.
        /// </summary>
        public static Double2 operator /(Double2 a, double s) => new Double2(a.X / s, a.Y / s);
        public static bool operator ==(Double2 a, Double2 b) => a.Equals(b);
        public static bool operator !=(Double2 a, Double2 b) => !a.Equals(b);

        public bool Equals(Double2 other) => X.Equals(other.X) && Y.Equals(other.Y);
        public override bool Equals(object obj) => obj is Double2 other && Equals(other);
        /// <summary>
        /// Multiplying X's hash by 397 before the XOR makes (a, b) and (b, a) hash differently in
        /// general.
        /// </summary>
        public override int GetHashCode() => X.GetHashCode() * 397 ^ Y.GetHashCode();
        /// <summary>
        /// Invariant culture with at most three decimals: (1.23456, 2) prints as (1.235, 2).
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"({X:0.###}, {Y:0.###})");
    }
}
