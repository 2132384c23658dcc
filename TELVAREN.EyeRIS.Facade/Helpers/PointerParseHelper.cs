/*
 * Copies interleaved x, y doubles from native memory into EVector lists, either as one list or as
 * consecutive fixed-size polygons cut from the same buffer.
 */
using System.Collections.Generic;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    /// <summary>
    /// Provides helper methods to convert native pointers to EVectors.
    /// </summary>
    public class PointerParseHelper
    {
        public static unsafe List <EVector> PointerVectorArrayToList (double* ptr, int size)
        {
            return PointerVectorArrayToList (ptr, size, 0);
        }

        /// <summary>
        /// size counts doubles, not points, and the parity of the absolute index picks X or Y, so
        /// start must be even for pairs to line up.
        /// </summary>
        public static unsafe List <EVector> PointerVectorArrayToList (double* ptr, int size, int start)
        {
            var result = new List <EVector> ();

            var vector = new EVector ();
            for (int i = start; i < start + size; i++)
            {
                if (i % 2 != 0 && i > 0)
                {
                    vector.Y = ptr [i];
                    result.Add (vector.Clone);
                }
                else
                {
                    vector.X = ptr [i];
                }
            }
            return result;
        }

        public static unsafe List <List <EVector>> PointerVectorArrayToListList (double* ptr, int size, int polysize)
        {
            var result = new List <List <EVector>> ();

            // Each step covers polysize points, which is polysize*2 doubles: size 12 and polysize
            // 3 read chunks at 0 and 6, giving two lists of three points; each chunk reads its
            // full polysize*2 values.
            for (int i = 0; i < size; i = i + (polysize * 2))
            {
                List <EVector> list = PointerVectorArrayToList (ptr, polysize * 2, i);
                result.Add (list);
            }


            return result;
        }


    }
}
