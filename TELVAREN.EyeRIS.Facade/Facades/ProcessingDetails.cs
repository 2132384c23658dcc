using System;
using System.Linq;

namespace TELVAREN.EyeRIS.Facade.Facades
{
    /// <summary>
    /// Facade providing information about the OptiBarSystem
    /// </summary>
    public class ProcessingDetails : EventArgs
    {
        /// <summary>
        /// Average of Frames per second
        /// </summary>
        public int Fps;
        /// <summary>
        /// Average of FPS while dropping blanking frames
        /// </summary>
        public int Dfps;
        /// <summary>
        /// Percentage of Frames with no Barcode Glitch
        /// </summary>
        public int HBlank;
        /// <summary>
        /// Size Calculated from width * height
        /// </summary>
        public int Framesize;
        /// <summary>
        /// Absolute X starting/top/left location of the processed region
        /// </summary>
        public int StartX;
        /// <summary>
        /// Absolute Y starting/top/left location of the processed region
        /// </summary>
        public int StartY;
        /// <summary>
        /// Width of the region processed by Image Processor
        /// </summary>
        public int Width;
        /// <summary>
        /// Height of the region processed by Image Processor
        /// </summary>
        public int Height;
        /// <summary>
        /// The ms required to process the current Frame
        /// </summary>
        public double ProcessingTime;

        /// <summary>
        /// The processing time in milliseconds comes first, unlike the field order, and the
        /// integers follow their declaration order from Fps to Height. Positional callers must keep
        /// this order. Values are stored as given, with no range checks.
        /// </summary>
        public ProcessingDetails(double ptime, int fps, int dfps, int hblank, int framesize, int startX, int startY, int width, int height)
        {
            Fps = fps;
            Dfps = dfps;
            HBlank = hblank;
            // Stored as passed in. It is never derived here from width and height, so it follows
            // whatever the caller computed.
            Framesize = framesize;
            ProcessingTime = ptime;
            StartX = startX;
            StartY = startY;
            Width = width;
            Height = height;
        }
    }
}
