using System.Collections.Generic;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    public class CalibrationPointsHelper
    {
        /// <summary>
        /// The h x v destination grid, row by row with h points a row, evenly spaced from
        /// (shiftX + marginLeft, shiftY + marginY) to (shiftX + screenWidth - marginRight, shiftY + screenHeight - marginY).
        /// </summary>
        public static IList<EVector> CalcVertices(int h, int v, double marginLeft, double marginRight, double marginY,
            double shiftX, double shiftY, double screenWidth, double screenHeight)
        {
            IList<EVector> points = new List<EVector>();
            // With h = 5, width 1000 and both margins 37.5, stepX = 925 / 4 = 231.25. A single
            // column or row gets step 0 and sits at the margin. An h or v of 0 or less yields no
            // points.
            double stepX = h > 1 ? (screenWidth - marginLeft - marginRight) / (h - 1) : 0;
            double stepY = v > 1 ? (screenHeight - 2 * marginY) / (v - 1) : 0;
            for (int j = 0; j < v; j++)
            {
                for (int i = 0; i < h; i++)
                {
                    points.Add(new EVector(shiftX + marginLeft + i * stepX, shiftY + marginY + j * stepY));
                }
            }
            return points;
        }
    }
}
