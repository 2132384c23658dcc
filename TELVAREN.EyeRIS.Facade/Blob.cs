using System;
using System.Collections.Generic;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade
{
    public class Blob
    {
        public int ID;
        public int SensorID;
        /// <summary>
        /// Position in the sensor's image.
        /// </summary>
        public EVector Center = new EVector();
        /// <summary>
        /// Position on the screen.
        /// </summary>
        public double FilteredCenterX;
        public double FilteredCenterY;
        public BlobGesture Gesture = BlobGesture.NONE;

        public EVector FilteredCenter
        {
            get
            {
                return new EVector(FilteredCenterX, FilteredCenterY);
            }
        }

        public bool IsOutOfScreen(int width, int height)
        {
            return FilteredCenterX < 0 || FilteredCenterX > width || FilteredCenterY < 0 || FilteredCenterY > height;
        }
    }

    public class BlobEventArgs : EventArgs
    {
        public Blob Blob;
        public IList<Blob> BlobList;
        public int SensorID;
    }

    public class ESensorSettings
    {
        public int Exposure;
        public int Gain;
    }
}
