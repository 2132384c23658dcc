/*
 * Holds camera undistortion parameters as a 3x3 intrinsics matrix and a 5x1 distortion matrix, and
 * moves them to and from flat lists. The flat layout is row-major intrinsics followed by
 * distortion, 14 values in all, which ToList produces and Load(IList<double>) consumes. The Load
 * overloads chain from one flat list to two lists to two arrays, and the array overload makes the
 * final size check and writes the matrices. Equals compares every element exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    public class UndistortionData
    {
        public static readonly int IntrinsicsRows = 3;
        public static readonly int IntrinsicsCols = 3;
        public static readonly int DistortionRows = 5;
        public static readonly int DistortionCols = 1;
        public static readonly int IntrinsicsSize = IntrinsicsRows * IntrinsicsCols;
        public static readonly int DistortionSize = DistortionRows * DistortionCols;
        /// <summary>
        /// FullSize, 9 + 5 = 14, is the length of a flat list from ToList and the only length
        /// Load(IList&lt;double&gt;) accepts.
        /// </summary>
        public static readonly int FullSize = IntrinsicsSize + DistortionSize;

        public double[,] Intrinsics { get; set; }
        public double[,] Distortion { get; set; }

        public UndistortionData ()
        {
            // Both matrices start filled with zeros, so a new instance holds zero parameters until
            // Load is called.
            Intrinsics = new double[IntrinsicsRows, IntrinsicsCols];
            Distortion = new double[DistortionRows, DistortionCols];
        }

        /// <summary>
        /// Row by row, so a 3x3 matrix gives [0,0], [0,1], [0,2], [1,0] and so on; Load reads in
        /// the same order.
        /// </summary>
        public IList <double> IntrinsicsToList ()
        {
            IList <double> result = new List <double> ();

            for (int i = 0; i < IntrinsicsRows; i++)
            {
                for (int j = 0; j < IntrinsicsCols; j++)
                {
                    result.Add (Intrinsics [i, j]);
                }
            }

            return result;

        }

        public IList <double> DistortionToList ()
        {
            IList <double> result = new List <double> ();

            for (int i = 0; i < DistortionRows; i++)
            {
                for (int j = 0; j < DistortionCols; j++)
                {
                    result.Add (Distortion [i, j]);
                }
            }

            return result;

        }

        /// <summary>
        /// Same as IntrinsicsToList followed by DistortionToList, giving 14 values that
        /// Load(IList&lt;double&gt;) splits back at index 9.
        /// </summary>
        public IList <double> ToList ()
        {
            IList <double> result = new List <double> ();

            for (int i = 0; i < IntrinsicsRows; i++)
            {
                for (int j = 0; j < IntrinsicsCols; j++)
                {
                    result.Add (Intrinsics [i,j]);
                }
            }
            for (int i = 0; i < DistortionRows; i++)
            {
                for (int j = 0; j < DistortionCols; j++)
                {
                    result.Add (Distortion [i, j]);
                }
            }

            return result;
        }

        public void Load (IList<double> data)
        {
            // Any count other than 14, including an empty list, throws before anything is changed.
            if (data.Count == FullSize)
            {
                IList<double> intrinsics = new List<double>();
                IList<double> distortion = new List<double>();

                for (int i = 0; i < IntrinsicsSize; i++)
                {
                    intrinsics.Add(data[i]);
                }
                // Indices 9 to 13 become the five distortion coefficients.
                for (int i = IntrinsicsSize; i < FullSize; i++)
                {
                    distortion.Add(data[i]);
                }

                Load (intrinsics, distortion);
            }
            else
            {
                throw new ApplicationException ("Data array has not the right size. It should be " + (IntrinsicsSize + DistortionSize));
            }
        }

        public void Load (IList<double> intrinsics, IList<double> distortion)
        {
            Load(intrinsics.ToArray(), distortion.ToArray());
        }

        public void Load (double[] intrinsics, double[] distortion)
        {
            // Both lengths are checked before any write, so a mismatch leaves the existing
            // matrices untouched.
            if (intrinsics.Length == IntrinsicsSize && distortion.Length == DistortionSize)
            {
                int index = 0;
                for (int i = 0; i < IntrinsicsRows; i++)
                {
                    for (int j = 0; j < IntrinsicsCols; j++)
                    {
                        // index runs row-major, so intrinsics[3] lands at Intrinsics[1, 0].
                        Intrinsics [i, j] = intrinsics [index];
                        index++;
                    }
                }

                index = 0;

                for (int i = 0; i < DistortionRows; i++)
                {
                    for (int j = 0; j < DistortionCols; j++)
                    {
                        this.Distortion [i, j] = distortion [index];
                        index++;
                    }
                }
            }
            else
            {
                throw new ApplicationException ("Size of intrinsics or distortion array is wrong (should be 5 and 9)");
            }
        }

        /// <summary>
        /// A null or other-typed obj fails the is test and gives false.
        /// </summary>
        public override bool Equals (object obj)
        {
            if (obj is UndistortionData)
            {
                var undata = obj as UndistortionData;

                for (int i = 0; i < IntrinsicsRows; i++)
                {
                    for (int j = 0; j < IntrinsicsCols; j++)
                    {
                        // Exact != comparison, so values differing only by rounding make the
                        // objects unequal.
                        if (undata.Intrinsics [i, j] != Intrinsics [i, j]) return false;
                    }
                }

                for (int i = 0; i < DistortionRows; i++)
                {
                    for (int j = 0; j < DistortionCols; j++)
                    {
                        if (undata.Distortion [i, j] != Distortion [i, j]) return false;
                    }
                }
            }
            else return false;

            return true;
        }
    }
}
