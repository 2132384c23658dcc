/*
 * Wraps a native "capture" library as a polled video source with a fixed 640x480 size. The
 * constructor opens the device, initialises it at 640x480 and starts capturing, and undoes the
 * steps already done if a later one fails. Dispose undoes all three in reverse order. Callers pull
 * frames with GetImage, because the source reports that it neither pushes frames nor signals new
 * ones.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVAREN.VideoDev.Linux
{
    class V4L2VideoSource : IUvcVideoSource
    {
        private IntPtr Config;

        /// <summary>
        /// Native entry points; every one except open_device takes the handle that open_device
        /// returned.
        /// </summary>
        [DllImport("capture", EntryPoint = "open_device")]
        public static extern IntPtr open_device(string name);

        [DllImport("capture", EntryPoint = "init_device")]
        public static extern int init_device(IntPtr conf, int width, int height);

        [DllImport("capture", EntryPoint = "start_capturing")]
        public static extern int start_capturing(IntPtr conf);

        [DllImport("capture", EntryPoint = "close_device")]
        public static extern IntPtr close_device(IntPtr conf);

        [DllImport("capture", EntryPoint = "uninit_device")]
        public static extern int uninit_device(IntPtr conf);

        [DllImport("capture", EntryPoint = "stop_capturing")]
        public static extern int stop_capturing(IntPtr conf);

        [DllImport("capture", EntryPoint = "read_frame")]
        public static extern IntPtr read_frame(IntPtr conf);

        public event NewFrameHandler NewFrame;

        public V4L2VideoSource(VideoDevice dev, ColorSpace color)
        {
            Config = open_device(dev.Path);
            // open_device signals failure with a handle of -1, not a null pointer.
            if (Config == new IntPtr(-1))
                throw new ApplicationException("Could not open device!");
                
            // Only -1 counts as failure. The size passed here must match what GetWidth and
            // GetHeight report.
            int sc = init_device(Config, 640, 480);
            if (sc == -1)
            {
                close_device(Config);
                throw new ApplicationException("Could not initialize device.");
            }

            sc = start_capturing(Config);
            if (sc == -1)
            {
                uninit_device(Config);
                close_device(Config);
                throw new ApplicationException("Could not start capturing from device. Disconnect all video devices.");
            }
        }

        public int GetWidth()
        {
            return 640;
        }

        public int GetHeight()
        {
            return 480;
        }

        public bool IsPush()
        {
            return false;
        }

        public bool CanReportNewFrame()
        {
            return false;
        }

        /// <summary>
        /// Empty because the constructor has already started capturing.
        /// </summary>
        public void Start()
        {

        }

        /// <summary>
        /// Reverses the constructor's setup: stop capturing, uninitialise, then close.
        /// </summary>
        public void Dispose()
        {
            stop_capturing(Config);
            uninit_device(Config);
            close_device(Config);
        }

        /// <summary>
        /// Polled by callers, since IsPush and CanReportNewFrame are both false; the pointer comes
        /// straight from read_frame.
        /// </summary>
        public IntPtr GetImage()
        {
            return read_frame(Config);
        }

        /// <summary>
        /// Returns true on every call, so a caller that polls it reads a frame each time.
        /// </summary>
        public bool IsNewFrame()
        {
            return true;
        }
    }
}
