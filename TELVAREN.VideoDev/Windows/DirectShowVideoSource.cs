/*
 * Captures frames from a DirectShow device through a graph of capture source, sample grabber and
 * null renderer, with this object as the grabber's callback. The constructor runs SetupGraph,
 * which configures the grabber, picks a capture format with GetMaxFrameSize, applies it with
 * SetConfigParms, connects the pins and records the connected size; Start then runs the graph.
 * Each frame reaches BufferCB, which copies it into one reusable unmanaged buffer, raises NewFrame
 * and sets a flag read by IsNewFrame and cleared by GetImage. Dispose or the finalizer stops the
 * graph and releases the COM objects and the buffer.
 */
using System;

using DirectShowLib;
using TELVAREN.VideoDev.Enums;
using TELVAREN.VideoDev;
using System.Runtime.InteropServices;

namespace TELVAREN.VideoDev.Windows {
    public class DirectShowVideoSource : IUvcVideoSource, DirectShowLib.ISampleGrabberCB {
        #region ISampleGrabberCB Members

        private int m_videoWidth;
        private int m_videoHeight;
        private int m_stride;
        /// <summary>
        /// Single unmanaged frame buffer, allocated on the first frame and overwritten by each
        /// later one; freed in CloseInterfaces.
        /// </summary>
        private IntPtr buffer;
        private bool IsFrameNew;
        private ColorSpace Color;
        /// <summary>
        /// Chosen capture format, filled by GetMaxFrameSize and applied by SetConfigParms; a zero
        /// width means no capability was selected.
        /// </summary>
        public int iMaxHeight;
        public int iMaxWidth;
        public short iBpp;
        public Guid iSubType;

        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(IntPtr Destination, IntPtr Source, [MarshalAs(UnmanagedType.U4)]UInt32 Length);

        public event NewFrameHandler NewFrame;


        public DirectShowVideoSource(VideoDevice device)
            : this(device, ColorSpace.YUY2, true) {
            // Runs after the chained constructor has already built the graph, so this 640x480,
            // 16-bit fallback only changes what GetWidth and GetHeight report, not the format
            // used.
            if(iMaxWidth == 0) {
                iMaxHeight = 480;
                iMaxWidth = 640;
                iBpp = 16;
            }
        }

        public int GetWidth() {
            return iMaxWidth;
        }
        public int GetHeight() {
            return iMaxHeight;
        }

        private IFilterGraph2 m_FilterGraph = null;
        private IMediaControl m_mediaCtrl = null;
        private IMediaEvent m_MediaEvent = null;
        /// <summary>
        /// On a retry after a failed SD setup, GetMaxFrameSize raises this to the first capability
        /// width at least as large, so it only grows.
        /// </summary>
        private int _supportedSDResolutionWidth = 640; // max supported width if no 1080 processing
        /// <summary>
        /// False only between a failed SD attempt and its retry; it makes GetMaxFrameSize accept
        /// larger widths.
        /// </summary>
        private bool _graphSetupProperly = true;
        /// <summary>
        /// Set once an SD capability with the wanted width was found; after that a further setup
        /// failure throws instead of retrying.
        /// </summary>
        private bool _maxResolutionReached = false;
        private ISampleGrabber sampGrabber = null;
        private IBaseFilter capFilter = null;
        private IBaseFilter nullrenderer = null;

        public DirectShowVideoSource(VideoDevice device, ColorSpace color, bool hdOn) {
            Color = color;
            SetupGraph((DsDevice)device.GetNativeDevice(), hdOn);
        }

        public bool IsPush() {
            return true;
        }
        public bool CanReportNewFrame() {
            return true;
        }

        public void Start() {
            DsError.ThrowExceptionForHR(m_mediaCtrl.Run());
        }

        public void Dispose() {
            CloseInterfaces();
        }


        #endregion

        ~DirectShowVideoSource() {
            Dispose();
            CloseInterfaces();
        }
        /// <summary>
        /// HD path: keeps the widest capability up to 1920 pixels, the first winning ties, so
        /// widths 640, 1280, 1920 and 2560 give 1920 with that entry's height, bit depth and
        /// subtype. SD path: takes the first capability whose width equals
        /// _supportedSDResolutionWidth, 640 at first; with no match the fields keep their earlier
        /// values. Always returns true.
        /// </summary>
        bool GetMaxFrameSize(IPin pStill, bool hdOn) {
            IAMStreamConfig _config = pStill as IAMStreamConfig;
            int vscc_count;
            int size;
            _config.GetNumberOfCapabilities(out vscc_count, out size);
            // Scratch block for the capability structure each GetStreamCaps call fills, sized from
            // GetNumberOfCapabilities and freed at the end.
            IntPtr ptrResolution = Marshal.AllocCoTaskMem(size);

            if(hdOn) {
                for(int i = 0; i < vscc_count; ++i) {
                    AMMediaType mediaType = null;
                    _config.GetStreamCaps(i, out mediaType, ptrResolution); // get resolution
                    VideoInfoHeader v = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));

                    if(v.BmiHeader.Width > iMaxWidth && v.BmiHeader.Width <= 1920) {
                        iMaxWidth = v.BmiHeader.Width;
                        iMaxHeight = v.BmiHeader.Height;
                        iBpp = v.BmiHeader.BitCount;
                        iSubType = mediaType.subType;
                    }
                    DsUtils.FreeAMMediaType(mediaType);
                    mediaType = null;
                }
            }
            else {
                bool foundMatch = false;
                for(int i = 0; i < vscc_count; ++i) {
                    AMMediaType mediaType = null;
                    _config.GetStreamCaps(i, out mediaType, ptrResolution); // get resolution
                    VideoInfoHeader v = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));

                    if(!_graphSetupProperly) {
                        // Retry after a failed attempt: widths below the current target are
                        // skipped and the first width at or above it becomes the new target, so
                        // with capabilities 320 and 800 the retry selects 800.
                        if(_supportedSDResolutionWidth <= v.BmiHeader.Width)
                            _supportedSDResolutionWidth = v.BmiHeader.Width;
                        else {
                            DsUtils.FreeAMMediaType(mediaType);
                            continue;
                        }
                    }

                    if(v.BmiHeader.Width == _supportedSDResolutionWidth) {
                        iMaxWidth = _supportedSDResolutionWidth;
                        iMaxHeight = v.BmiHeader.Height;
                        iBpp = v.BmiHeader.BitCount;
                        iSubType = mediaType.subType;
                        foundMatch = true;
                    }
                    DsUtils.FreeAMMediaType(mediaType);
                    mediaType = null;
                    if(foundMatch) break;
                }
                if(foundMatch) _maxResolutionReached = true;
            }
            Marshal.FreeCoTaskMem(ptrResolution);
            return true;
        }

        /// <summary>
        /// This function frees an AMMediaType that was created via CreateMediaType.
        /// </summary>
        /// <param name="mediaType">The created media type</param>
        public static void FreeAMMediaType(AMMediaType mediaType) {
            // Null is ignored, and fields are zeroed after freeing, so a second call on the same
            // object frees nothing more.
            if(mediaType == null) {
                return;
            }
            if(mediaType.formatSize != 0) {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
                mediaType.formatSize = 0;
                mediaType.formatPtr = IntPtr.Zero;
            }
            if(mediaType.unkPtr != IntPtr.Zero) {
                Marshal.Release(mediaType.unkPtr);
                mediaType.unkPtr = IntPtr.Zero;
            }
        }

        private void SetupGraph(DsDevice dev, bool hdOn) {
            int hr = 0;
            // Releases the graph from a previous attempt, since this method calls itself to retry.
            if(m_FilterGraph != null && Marshal.IsComObject(m_FilterGraph)) Marshal.ReleaseComObject(m_FilterGraph);
            m_FilterGraph = new FilterGraph() as IFilterGraph2;
            m_mediaCtrl = m_FilterGraph as IMediaControl;
            m_MediaEvent = m_FilterGraph as IMediaEvent;
            IMediaFilter mediaFilt = m_FilterGraph as IMediaFilter;

            try {
                #region Filter graph construction
                // Add our video source
                Console.WriteLine("Add the video source");
                hr = m_FilterGraph.AddSourceFilterForMoniker(dev.Mon, null, dev.Name, out capFilter);
                DsError.ThrowExceptionForHR(hr);

                // Create the Grabber
                sampGrabber = new SampleGrabber() as ISampleGrabber;
                IBaseFilter baseGrabFlt = sampGrabber as IBaseFilter;
                ConfigureSampleGrabber(sampGrabber);

                // Add the frame grabber to the graph
                Console.WriteLine("Add the frame grabber to the graph");
                hr = m_FilterGraph.AddFilter(baseGrabFlt, "Ds.NET Grabber");
                DsError.ThrowExceptionForHR(hr);

                // Connect up the graph
                IPin pStill = DsFindPin.ByDirection(capFilter, PinDirection.Output, 0);
                IPin pGrab = DsFindPin.ByDirection(baseGrabFlt, PinDirection.Input, 0);

                // The format is chosen and set on the capture pin before Connect, so the
                // connection uses that format.
                GetMaxFrameSize(pStill, hdOn);
                SetConfigParms(pStill, iMaxWidth, iMaxHeight, iBpp, iSubType);

                Console.WriteLine("m_FilterGraph.Connect");
                hr = m_FilterGraph.Connect(pStill, pGrab);
                DsError.ThrowExceptionForHR(hr);

                Console.WriteLine("Add the null renderer to the graph");
                // Render the sample grabber to a renderer
                nullrenderer = new NullRenderer() as IBaseFilter;
                hr = m_FilterGraph.AddFilter(nullrenderer, "Null renderer");
                DsError.ThrowExceptionForHR(hr);

                // Connect grabber to the null renderer
                IPin pRend = DsFindPin.ByDirection(baseGrabFlt, PinDirection.Output, 0);
                IPin pNull = DsFindPin.ByDirection(nullrenderer, PinDirection.Input, 0);

                Console.WriteLine("m_FilterGraph.Connect");
                hr = m_FilterGraph.Connect(pRend, pNull);
                DsError.ThrowExceptionForHR(hr);

                // Configure the graph (NullRenderer only)
                Console.WriteLine("m_FilterGraph.SetSyncSource");
                hr = mediaFilt.SetSyncSource(null); // Turn off the reference clock
                DsError.ThrowExceptionForHR(hr);
                #endregion

                // Reads back the connected media type, which only exists once the pins are
                // connected.
                SaveSizeInfo(sampGrabber);
                _graphSetupProperly = true;
            }
            catch {
                if(!_maxResolutionReached && !hdOn) { // only the SD path has a smaller size to retry with
                    // Marks the attempt failed; the finally block sees this flag and calls
                    // SetupGraph again.
                    _graphSetupProperly = false;
                }
                else {
                    _graphSetupProperly = true;
                    string ErrorText = DsError.GetErrorText(hr);
                    Console.WriteLine("Throwing error:" + ErrorText);
                    throw new ApplicationException(ErrorText);
                }
            }
            finally {
                // The filters are released whether or not setup succeeded; the graph in
                // m_FilterGraph remains as the object Start and CloseInterfaces work with.
                if(capFilter != null) {
                    Marshal.ReleaseComObject(capFilter);
                    capFilter = null;
                }
                if(sampGrabber != null) {
                    Marshal.ReleaseComObject(sampGrabber);
                    sampGrabber = null;
                }
                if(nullrenderer != null) {
                    Marshal.ReleaseComObject(nullrenderer);
                    nullrenderer = null;
                }
                // The retry runs after the releases, so it starts with empty filter fields and
                // rebuilds the whole graph with the target width GetMaxFrameSize raises.
                if(!_graphSetupProperly) SetupGraph(dev, hdOn);
            }
        }

        
        private void SetConfigParms(IPin pin, int iWidth, int iHeight, short iBPP, Guid iSubType) {
            IAMStreamConfig videoStreamConfig = pin as IAMStreamConfig;

            AMMediaType media;
            DsError.ThrowExceptionForHR(videoStreamConfig.GetFormat(out media));
            try {
                try {
                    VideoInfoHeader v = new VideoInfoHeader();
                    Marshal.PtrToStructure(media.formatPtr, v);
                    // Only positive sizes and depths replace the pin's current format, so with
                    // nothing selected the current width, height and depth stay; the subtype is
                    // overwritten unconditionally.
                    if(iWidth > 0) v.BmiHeader.Width = iWidth;
                    if(iHeight > 0) v.BmiHeader.Height = iHeight;
                    if(iBPP > 0) v.BmiHeader.BitCount = iBPP;
                    media.subType = iSubType;

                    Marshal.StructureToPtr(v, media.formatPtr, false);
                    DsError.ThrowExceptionForHR(videoStreamConfig.SetFormat(media));
                }
                catch {
                    throw;
                }
            }
            finally {
                // The media type from GetFormat is freed whether SetFormat succeeded or threw.
                DsUtils.FreeAMMediaType(media);
            }
        }
        private void SaveSizeInfo(ISampleGrabber sampGrabber) {
            // Get the media type from the SampleGrabber
            AMMediaType media = new AMMediaType();
            DsError.ThrowExceptionForHR(sampGrabber.GetConnectedMediaType(media));

            // Only a VideoInfo format carries the header read below; other formats are freed and
            // rejected.
            if((media.formatType != FormatType.VideoInfo) || (media.formatPtr == IntPtr.Zero)) {
                DsUtils.FreeAMMediaType(media);
                throw new NotSupportedException("Unknown Grabber Media Format");
            }

            // Grab the size info
            VideoInfoHeader videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));

            m_videoWidth = videoInfoHeader.BmiHeader.Width;
            m_videoHeight = videoInfoHeader.BmiHeader.Height;
            // Bytes per row, e.g. 640 pixels at 16 bits gives 640 * 2 = 1280; integer division
            // means a 12-bit format counts as 1 byte per pixel.
            m_stride = m_videoWidth * (videoInfoHeader.BmiHeader.BitCount / 8);

            DsUtils.FreeAMMediaType(media);
            media = null;
        }

        private void ConfigureSampleGrabber(ISampleGrabber sampGrabber) {
            AMMediaType media;
            int hr = 0;
            try {
                // Set the media type to Video with the selected color space
                media = new AMMediaType();
                media.majorType = MediaType.Video;
                // Color spaces other than these two leave the subtype at its default value.
                switch(Color) {
                    case ColorSpace.RGB24:
                        media.subType = MediaSubType.RGB24;
                        break;
                    case ColorSpace.YUY2:
                        media.subType = MediaSubType.YUY2;
                        break;
                }
                media.formatType = FormatType.VideoInfo;
                hr = sampGrabber.SetMediaType(media);
                DsError.ThrowExceptionForHR(hr);

                DsUtils.FreeAMMediaType(media);
                media = null;

                // Configure the samplegrabber callback
                hr = sampGrabber.SetCallback(this, 1);
                DsError.ThrowExceptionForHR(hr);
            }
            catch(Exception) {
                // Any failure is rethrown as ApplicationException with the text for the last
                // HRESULT.
                throw new ApplicationException(DsError.GetErrorText(hr));
            }
        }

        private void CloseInterfaces() {
            // Stop the graph
            if(m_mediaCtrl != null) {
                // The graph is stopped before its filters are released, and fields are nulled so a
                // second call, as the finalizer makes, does nothing.
                m_mediaCtrl.Stop();
                m_mediaCtrl = null;
            }

            if(capFilter != null) {
                Marshal.ReleaseComObject(capFilter);
                capFilter = null;
            }
            if(sampGrabber != null) {
                Marshal.ReleaseComObject(sampGrabber);
                sampGrabber = null;
            }
            if(nullrenderer != null) {
                Marshal.ReleaseComObject(nullrenderer);
                nullrenderer = null;
            }
            if(m_FilterGraph != null) {
                if(Marshal.IsComObject(m_FilterGraph)) Marshal.ReleaseComObject(m_FilterGraph);
                m_FilterGraph = null;
            }
            if(buffer != IntPtr.Zero) {
                Marshal.FreeCoTaskMem(buffer);
                buffer = IntPtr.Zero;
            }

            GC.Collect();
        }

        #region DirectShowLib.ISampleGrabberCB Members

        int DirectShowLib.ISampleGrabberCB.SampleCB(double SampleTime, IMediaSample pSample) {
            Marshal.ReleaseComObject(pSample);
            return 0;
        }

        int DirectShowLib.ISampleGrabberCB.BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen) {
            // The buffer is sized by the first frame's length and then reused; later frames are
            // copied into it without reallocating.
            if(buffer == IntPtr.Zero)
                buffer = Marshal.AllocCoTaskMem(BufferLen);
            CopyMemory(buffer, pBuffer, (uint)BufferLen);
            IsFrameNew = true;

            // Handlers receive the shared buffer, which the next frame overwrites, so they must
            // copy what they keep.
            if(NewFrame != null)
                NewFrame(this, buffer);

            return 0;
        }

        public IntPtr GetImage() {
            // Clearing the flag makes IsNewFrame false until BufferCB delivers another frame; the
            // pointer returned is the same shared buffer.
            IsFrameNew = false;
            return buffer;
        }

        public bool IsNewFrame() {
            return IsFrameNew;
        }

        #endregion
    }
}
