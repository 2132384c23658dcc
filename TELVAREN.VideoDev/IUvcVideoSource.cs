/*
 * Contract for a camera source that raises frame events or lets callers poll for frames as native
 * pointers.
 */
using System;

using TELVAREN.VideoDev;

namespace TELVAREN.VideoDev
{
    public interface IUvcVideoSource
    {
        event NewFrameHandler NewFrame;

        IntPtr GetImage();

        int GetWidth();

        int GetHeight();

        bool IsNewFrame();

        /// <summary>
        /// Lets callers choose between polling with IsNewFrame and relying on the NewFrame event.
        /// </summary>
        bool CanReportNewFrame();

        bool IsPush();

        void Start();

        void Dispose();
    }
}
