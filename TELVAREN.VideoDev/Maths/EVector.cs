using System;

namespace TELVAREN.Tools.Maths
{
    /// <summary>
    /// A 2D point or vector whose coordinates can be changed in place.
    /// </summary>
    public class EVector
    {
        public double X { get; set; }
        public double Y { get; set; }

        public EVector()
        {
        }

        public EVector(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Returns a new instance on every read, so changing the copy never changes this vector.
        /// </summary>
        public EVector Clone
        {
            get
            {
                return new EVector(X, Y);
            }
        }

        /// <summary>
        /// Euclidean length; for (3, 4) it is 5.
        /// </summary>
        public double Length
        {
            get
            {
                return Math.Sqrt(X * X + Y * Y);
            }
        }

        public static EVector operator -(EVector a, EVector b)
        {
            return new EVector(a.X - b.X, a.Y - b.Y);
        }
    }
}
