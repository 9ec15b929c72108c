using System.Globalization;
using Calbedex.Shared.Geometry2D;

namespace Common.Utilities
{
    public static class FMUtilities
    {
        /// <summary>A position on a map as "x, y" (up to 6 decimals); empty without a position.</summary>
        public static string GetPositionString(Double2? position)
        {
            if (position == null)
                return "";
            var p = position.Value;
            return p.X.ToString("0.######", CultureInfo.InvariantCulture) + ", " + p.Y.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
