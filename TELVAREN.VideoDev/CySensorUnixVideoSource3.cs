/*
 * Drives a camera sensor through the native libcysensor3 library and presents it as a VideoSource.
 * The connect, start and callback sequence in Start and the handle rules match the libcysensor
 * wrapper. This class also reports a fixed frame width of 752. It adds three forwarded controls
 * (minimum window, laser and touch mode), which do nothing unless a native handle exists and the
 * source has been started. As in that wrapper, Ref holds the per-instance handle and the static
 * CountRef serves only SensorNum.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVAREN.VideoDev
{
    public class CySensorUnixVideoSource3 : VideoSource
    {
        #region QPCVideoDllImports

        /// <summary>
        /// Returns the native handle that every other import in this class takes as its first
        /// argument.
        /// </summary>
        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr createReference(bool debug);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern bool start(IntPtr ptr);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern bool stop(IntPtr ptr);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern bool connect(IntPtr ptr, int index);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern void setExposure(IntPtr ptr, int exposure);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern void setStoppedCallback(IntPtr ptr, IntPtr cb, IntPtr obj);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern bool isConnected(IntPtr ptr);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern void switchFilter(IntPtr r, bool b);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern void setCallback(IntPtr r, IntPtr cb, IntPtr obj);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static unsafe extern int saveEEPROM(IntPtr r, byte* data, int length);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static unsafe extern int loadEEPROM(IntPtr r, byte* data, int length);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern int getSensorCount(IntPtr r);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr getImage(IntPtr r);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern bool setWindow(IntPtr r, int x, int y, int width, int height);

        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern bool setRobustMode(IntPtr r, int level);


        /// <summary>
        /// This import has the same name as the public setMinWindow override but takes an IntPtr
        /// first, so overload resolution sends the override's (Ref, width, height) call here rather
        /// than back to itself. setTouchMode and setLaser below follow the same pattern.
        /// </summary>
        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern bool setMinWindow(IntPtr r, int width, int height);


        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern bool setTouchMode(IntPtr r, bool mode);


        [DllImport("libcysensor3", CallingConvention = CallingConvention.Cdecl)]
        static extern bool setLaser(IntPtr r, bool on);

        #endregion

        #region Members

        /// <summary>
        /// Per-instance native handle: zero until Start or IsConnected creates one, and reset to
        /// zero by a successful Stop.
        /// </summary>
        protected IntPtr Ref = IntPtr.Zero;
        /// <summary>
        /// Shared by every instance of this class and used only by SensorNum.
        /// </summary>
        static IntPtr CountRef = IntPtr.Zero;

        #endregion

        #region Overrides

        public override bool IsConnected
        {
            get
            {
                // Creates a handle on demand so the connection can be queried before Start; Start
                // then replaces it with a new one.
                if (Ref == IntPtr.Zero)
                    Ref = createReference(false);
                return isConnected(Ref);
            }
        }

        public override int Exposure
        {
            get
            {
                return base.Exposure;
            }
            set
            {
                // The base keeps the value for the getter, and the native library receives it
                // through the current Ref.
                base.Exposure = value;
                setExposure(Ref, value);
            }
        }
        #endregion

        #region Methods

        public CySensorUnixVideoSource3(int index)
        {
            Index = index;

        }

        /// <summary>
        /// Overrides the base default width of 1024; FrameHeight is not overridden, so it stays at
        /// the base value of 768.
        /// </summary>
        public override int FrameWidth
        {
            get
            {
                return 752;
            }
        }


        public static int SensorNum
        {
            get
            {
                // Created on the first read and reused for the rest of the process.
                if (CountRef == IntPtr.Zero)
                    CountRef = createReference(false);
                return getSensorCount(CountRef);
            }
        }

        public override void SwitchFilter(bool b)
        {
            switchFilter(Ref, b);
        }

        public override void Start()
        {
            // Each Start creates a new handle, replacing any handle made earlier by IsConnected.
            Ref = createReference(false);
            // Index is zero-based, so a sensor count of 1 accepts only index 0.
            if (getSensorCount(Ref) > Index)
            {
                if (!connect(Ref, Index))
                    throw new ApplicationException("Could not connect the device.");
            }
            else
            {
                throw new ApplicationException("No sensor connected!");
            }
            if (!start(Ref))
                throw new ApplicationException("Could not start the device.");

            // The delegates are kept in fields so the garbage collector does not reclaim them
            // while native code still holds their function pointers.
            ImageCb = ImageGrabbed;
            setCallback(Ref, Marshal.GetFunctionPointerForDelegate(ImageCb), IntPtr.Zero);

            SensStoppedCB = OnStopped;
            setStoppedCallback(Ref, Marshal.GetFunctionPointerForDelegate(SensStoppedCB), IntPtr.Zero);

            // Set only after all native steps succeed, which unlocks SaveData, LoadData and the
            // guarded controls below.
            IsStarted = true;
        }

        public override void Stop()
        {
            // A failed native stop throws and leaves Ref as it was.
            if (!stop(Ref))
            {
                throw new ApplicationException("Disconnecting device was not successful!");
            }
            // Zeroing Ref also blocks setMinWindow, setLaser and setTouchMode after Stop, because
            // their guard checks Ref as well as IsStarted.
            Ref = IntPtr.Zero;


        }

        protected override unsafe int LoadEEPROM(byte* data, int length)
        {
            return loadEEPROM(Ref, data, length);
        }

        protected override unsafe int SaveEEPROM(byte* data, int length)
        {
            return saveEEPROM(Ref, data, length);
        }

        public override bool SetWindow(int x, int y, int width, int height)
        {
            return setWindow(Ref, x, y, width, height);
        }

        public override void setMinWindow(int width, int height)
        {
            // Before Start, or after Stop has cleared Ref, the call is skipped without any error;
            // the native bool result is discarded.
            if (Ref != IntPtr.Zero && IsStarted)
                setMinWindow(Ref,width,height);
        }

        public override void setLaser(bool on)
        {


            // Ignored unless a handle exists and the source has been started.
            if (Ref != IntPtr.Zero && IsStarted)
                setLaser(Ref, on);

        }
        public override void setTouchMode(bool isTouch)
        {

            // Ignored unless a handle exists and the source has been started.
            if (Ref != IntPtr.Zero && IsStarted)
                setTouchMode(Ref, isTouch);

        }

        public override void SetRobustMode(RobustLevel level)
        {
            // The enum is passed as its underlying integer value.
            setRobustMode(Ref, (int)level);
        }

        #endregion
    }
}
