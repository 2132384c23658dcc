using System.Collections.Generic;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade
{
    /// <summary>
    /// Provides static functionality to convert between types.
    /// </summary>
    public static class TypeConverter
    {
        /// <summary>
        /// Converts a list of EVector to an array of doubles  containing the coordinates
        /// arranged as [x,y,x,y,x...]
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static double[] VectorsToOneDimArray (IList <EVector> points)
        {
            // The output has two slots per point, and an empty list gives an empty array.
            var doubleArray = new double[points.Count * 2];

            int j = 0;
            for (int i = 0; i < points.Count; i++)
            {
                doubleArray [j] = points [i].X;
                doubleArray [j + 1] = points [i].Y;
                // j steps by two so each point fills one X,Y pair.
                j = j + 2;
            }

            return doubleArray;
        }

        /// <summary>
        /// Converts a list of EVector to an array of ints  containing the coordinates
        /// arranged as [x,y,x,y,x...]
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static int[] VectorsToOneDimIntArray (IList <EVector> points)
        {
            var intArray = new int[points.Count * 2];

            int j = 0;
            for (int i = 0; i < points.Count; i++)
            {
                // The cast truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2.
                intArray [j] = (int)points [i].X;
                intArray [j + 1] = (int)points [i].Y;
                j = j + 2;
            }

            return intArray;
        }
    }
}
