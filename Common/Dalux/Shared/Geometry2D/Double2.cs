using System;
using CalbedexDouble2 = Calbedex.Shared.Geometry2D.Double2;

namespace Dalux.Shared.Geometry2D
{
    /// <summary>
    /// The older name of the 2D point the room picker still uses. It converts both ways to
    /// Calbedex.Shared.Geometry2D.Double2, so a position passes between the two unchanged.
    /// </summary>
    public struct Double2 : IEquatable<Double2>
    {
        public double X;
        public double Y;

        public Double2(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>A position is valid when both coordinates are finite numbers.</summary>
        public bool IsValid() => !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsInfinity(X) && !double.IsInfinity(Y);

        public static implicit operator CalbedexDouble2(Double2 p) => new CalbedexDouble2(p.X, p.Y);
        public static implicit operator Double2(CalbedexDouble2 p) => new Double2(p.X, p.Y);

        public static bool operator ==(Double2 a, Double2 b) => a.Equals(b);
        public static bool operator !=(Double2 a, Double2 b) => !a.Equals(b);

        public bool Equals(Double2 other) => X.Equals(other.X) && Y.Equals(other.Y);
        public override bool Equals(object obj) => obj is Double2 other && Equals(other);
        public override int GetHashCode() => X.GetHashCode() * 397 ^ Y.GetHashCode();
    }
}
