/*
 * Wraps a platform UVC video source, chosen once at construction as DirectShow on Windows or V4L2
 * on Unix. Every IUvcVideoSource call is forwarded to that source. It subscribes to the inner
 * source's NewFrame and re-raises each frame through its own NewFrame event. On any other OS,
 * Source stays null, so the forwarding members throw NullReferenceException.
 */
using System;
using TELVAREN.VideoDev.Helper;
using DirectShowLib;
using TELVAREN.VideoDev.Linux;

namespace TELVAREN.VideoDev
{
    public class UvcVideoSource : IUvcVideoSource
    {
        #region Members

        IUvcVideoSource Source;

        #endregion

        #region Constructors

        /// <summary>
        /// Create a video input source with default input format YUY2.
        /// </summary>
        public UvcVideoSource(VideoDevice device)
            : this(device, ColorSpace.YUY2, true)
        {
        }

        /// <summary>
        /// Create video input source with given color space for input.
        /// </summary>
        /// <param name="hdOn">Enable High Definition</param>
        public UvcVideoSource(VideoDevice device, ColorSpace color, bool hdOn)
        {
            if (OSHelper.GetCurrentOS() == Enums.OS.Windows)
            {
                Source = new Windows.DirectShowVideoSource(device, color, hdOn);
            }
            else if (OSHelper.GetCurrentOS() == Enums.OS.Unix)
            {
                // The hdOn flag is not passed to the V4L2 source.
                Source = new V4L2VideoSource(device, color);
            }

            if (Source != null)
            {
                Source.NewFrame += new NewFrameHandler(DrawNewFrame);
            }
        }

        #endregion

        #region Events

        public event NewFrameHandler NewFrame;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Passes on the inner source as sender, not this wrapper.
        /// </summary>
        public void DrawNewFrame(object sender, IntPtr frame)
        {
            if (NewFrame != null)
                NewFrame(sender, frame);
        }

        #endregion

        #region IVideoSource Members

        public int GetWidth()
        {
            return Source.GetWidth();
        }

        public int GetHeight()
        {
            return Source.GetHeight();
        }

        public bool IsPush()
        {
            return Source.IsPush();
        }

        public bool CanReportNewFrame()
        {
            return Source.CanReportNewFrame();
        }

        public IntPtr GetImage()
        {
            return Source.GetImage();
        }

        public void Dispose()
        {
            // A new delegate built from the same target and method compares equal to the
            // subscribed one, so this unsubscribes the handler added in the constructor.
            Source.NewFrame -= new NewFrameHandler(DrawNewFrame);
            Source.Dispose();
        }

        public bool IsNewFrame()
        {
            return Source.IsNewFrame();
        }

        public void Start()
        {
            Source.Start();
        }

        #endregion
    }
}
