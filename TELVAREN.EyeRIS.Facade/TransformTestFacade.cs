/*
 * Exposes a native point-transform object from the `VisualTouch` library. The object is created in
 * the constructor and its handle is passed to every call. `SetTransform` uploads matching source
 * and destination point sets, and `Filter` maps a single point through the native transform. The
 * three grid getters read back flat native arrays in which each cell is four corner points of two
 * doubles each. Those arrays are rebuilt as lists of four-point quads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade
{
    public class TransformTestFacade
    {

        #region Methods

        /// <summary>
        /// create transform reference
        /// </summary>
        public TransformTestFacade()
        {
            // The handle is kept for the life of the object and is not checked for zero here.
            TransformRef = CreateTransformReference();
        }

        /// <summary>
        /// set transform 
        /// </summary>
        public unsafe void SetTransform(IList<EVector> src, IList<EVector> dst, int hpoints)
        {
            // Source and destination points are paired by index, so their counts must match.
            // Otherwise an `ApplicationException` is thrown before any native call.
            if (src.Count == dst.Count)
            {

                double[] srcd = TypeConverter.VectorsToOneDimArray(src);
                double[] dstd = TypeConverter.VectorsToOneDimArray(dst);
                // `fixed` pins both arrays only for the duration of the native call.
                fixed (double* srcp = &srcd[0], dstp = &dstd[0])
                {
                    // The length passed is the number of doubles, two per vector; for example, 4
                    // point pairs give 8. `hpoints` is forwarded unchanged and the native return
                    // value is ignored.
                    SetTestTransform(TransformRef, srcp, dstp, src.Count * 2, hpoints);
                }
            }
            else
            {
                throw new ApplicationException("src.Count != dst.Count");
            }
        }

        /// <summary>
        /// Filter
        /// </summary>
        public unsafe EVector Filter(EVector p)
        {
            // The native result is read as two doubles, x then y, and copied into a new vector at
            // once.
            double* points = TestFilter(TransformRef, p.X, p.Y);
            return new EVector(points[0], points[1]);

        }

        /// <summary>
        /// The native side writes the cell count into `gCount`. Each cell takes 8 doubles: for
        /// example, a `gCount` of 2 reads 16 doubles, starting at offsets 0 and 8.
        /// </summary>
        public unsafe List<List<EVector>> GetSourceGrid()
        {
            List<List<EVector>> sourceGrid = new List<List<EVector>>();
            int gCount;
            double* sGrid = GetSourceTestGrid(TransformRef, &gCount);

            int idxMap = 0;
            for (int i = 0; i < gCount; i++)
            {
                List<EVector> gridRect = new List<EVector>();
                for (int j = 0; j < 4; j++)
                {
                    gridRect.Add(new EVector(sGrid[idxMap], sGrid[idxMap + 1]));
                    idxMap += 2;
                }
                sourceGrid.Add(gridRect);
            }
            return sourceGrid;
        }

        /// <summary>
        /// Same layout and indexing as the source grid, read from the destination grid.
        /// </summary>
        public unsafe List<List<EVector>> GetDestinationGrid()
        {
            List<List<EVector>> destinationGrid = new List<List<EVector>>();
            int gCount;
            double* grid = GetDestinationTestGrid(TransformRef, &gCount);

            int idxMap = 0;
            for (int i = 0; i < gCount; i++)
            {
                List<EVector> gridRect = new List<EVector>();
                for (int j = 0; j < 4; j++)
                {
                    gridRect.Add(new EVector(grid[idxMap], grid[idxMap + 1]));
                    idxMap += 2;
                }
                destinationGrid.Add(gridRect);
            }
            return destinationGrid;
        }


        /// <summary>
        /// Same layout again, read from the hit-area grid.
        /// </summary>
        public unsafe List<List<EVector>> GetHitAreaGrid()
        {
            List<List<EVector>> hitAreaGrid = new List<List<EVector>>();
            int gCount;
            double* grid = GetHitAreaTestGrid(TransformRef, &gCount);

            int idxMap = 0;
            for (int i = 0; i < gCount; i++)
            {
                List<EVector> gridRect = new List<EVector>();
                for (int j = 0; j < 4; j++)
                {
                    gridRect.Add(new EVector(grid[idxMap], grid[idxMap + 1]));
                    idxMap += 2;
                }
                hitAreaGrid.Add(gridRect);
            }
            return hitAreaGrid;
        }

        #endregion Methods

        #region external functions

        /// <summary>
        /// These imports use the default `Winapi` calling convention, unlike the cdecl imports used
        /// for halo detection.
        /// </summary>
        [DllImport("VisualTouch")]
        static extern IntPtr CreateTransformReference();

        [DllImport("VisualTouch")]
        unsafe static extern IntPtr SetTestTransform(IntPtr r, double* src, double* dst, int length, int hpoints);


        [DllImport("VisualTouch")]
        unsafe static extern double* TestFilter(IntPtr r, double x, double y);

        [DllImport("VisualTouch")]
        unsafe static extern double* GetSourceTestGrid(IntPtr r, int* count);

        [DllImport("VisualTouch")]
        unsafe static extern double* GetDestinationTestGrid(IntPtr r, int* count);

        [DllImport("VisualTouch")]
        unsafe static extern double* GetHitAreaTestGrid(IntPtr r, int* count);
        #endregion


        #region Variables

        private IntPtr TransformRef;

        #endregion Variables
    }
}
