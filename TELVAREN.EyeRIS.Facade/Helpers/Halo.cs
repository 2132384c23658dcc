/*
 * Holds a halo's centre as two coordinates plus an intensity change, all three set together by the
 * constructor.
 */
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    public class Halo
    {
        public double CenterX { get; set; }
        public double CenterY { get; set; }

        public double IntensityChange { get; set; }

        public EVector HaloCenter
        {
            get
            {
                // A new EVector is built on every read from the current CenterX and CenterY.
                return new EVector(CenterX, CenterY);
            }
            set
            {
                
            }
        }

        public Halo(double x, double y, double intensityChange)
        {
            CenterX = x;
            CenterY = y;
            IntensityChange = intensityChange;
        }


    }
}
