/*
 * Converts between 3D model positions and 2D view coordinates defined by an origin and two axis
 * vectors copied from a BIM view transformation; going to 2D uses only the X and Z components, so
 * height is ignored.
 */
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;

namespace FMApp
{
    public class Mapping2D3D
    {
        public Double3 UVec;
        public Double3 VVec;
        public Double3 Origin;

        public Mapping2D3D(BIMProxy.ViewUVTransformation viewUVTransformation)
        {
            UVec = new Double3(viewUVTransformation.UVec.X, viewUVTransformation.UVec.Y, viewUVTransformation.UVec.Z);
            VVec = new Double3(viewUVTransformation.VVec.X, viewUVTransformation.VVec.Y, viewUVTransformation.VVec.Z);
            Origin = new Double3(viewUVTransformation.Origin.X, viewUVTransformation.Origin.Y, viewUVTransformation.Origin.Z);
        }

        /// <summary>
        /// Returns a scale factor along onto, not a length: (2,0) onto (4,0) gives 8/16 = 0.5; a
        /// zero-length onto yields NaN or infinity.
        /// </summary>
        private double Projection(Double2 vector, Double2 onto)
        {
            return vector.Dot(onto) / onto.Dot(onto);
        }

        public Double2 To2D(Double3 pIn)
        {
            Double2 relative = pIn.XZ - Origin.XZ;
            double u = Projection(relative, UVec.XZ);
            double v = Projection(relative, VVec.XZ);
            return new Double2(u, v);
        }

        public double To2DHeading(Double3 dir)
        {
            // Angle in radians measured from U toward V, computed as Atan2(v, u).
            return System.Math.Atan2(Projection(dir.XZ, VVec.XZ), Projection(dir.XZ, UVec.XZ));
        }

        public Double3 To3D(Double2 pos)
        {
            return Origin + UVec * pos.X + VVec * pos.Y;
        }
    }
}
