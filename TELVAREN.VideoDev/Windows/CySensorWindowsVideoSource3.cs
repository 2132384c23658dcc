/*
 * Wraps a native sensor library, called through P/Invoke, as a VideoSource that connects to a
 * sensor by index, gets frames and stop notices through registered native callbacks, and passes
 * settings, register and EEPROM access to it. The native handle Ref and the IsStarted flag are the
 * shared state: Start creates the handle, connects, registers callbacks and starts, and OnStopped
 * clears both. Nearly every setter and query first checks for a non-zero Ref and IsStarted.
 * Otherwise it does nothing or returns 0 or false, so calls made before Start or after a stop
 * never reach the library.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVAREN.VideoDev.Windows {
    public class CySensorWindowsVideoSource3 : VideoSource {
        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr createReference();

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void deleteReference(IntPtr r);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool connectCamera(IntPtr ptr, int num);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool start(IntPtr ptr);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool stop(IntPtr ptr);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setStoppedCallback(IntPtr ptr, IntPtr cb, IntPtr p);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setExposure(IntPtr ptr, int exposure);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setGain(IntPtr ptr, int gain);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool isConnected(IntPtr ptr);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void switchFilter(IntPtr r, bool b);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setCallback(IntPtr r, IntPtr cb, IntPtr obj);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static unsafe extern int saveEEPROM(IntPtr r, byte* data, int length);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static unsafe extern int loadEEPROM(IntPtr r, byte* data, int length);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int getSensorCount();

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool writeI2C(IntPtr r, byte addr, ushort value);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern ushort readI2C(IntPtr r, byte addr);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool setWindow(IntPtr r, int x, int y, int width, int height);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool setRobustMode(IntPtr r, int level);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool setBinning(IntPtr r, int rowBinning, int colBinning);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int getBatchId(IntPtr r);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int getLastError(IntPtr r);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setMinWindow(IntPtr r, int width, int height);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setLaser(IntPtr r, bool isOn);

        [DllImport("CySensor_v3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setTouchMode(IntPtr r, bool isTouch);

        /// <summary>
        /// Opaque native handle from createReference, where IntPtr.Zero means no handle exists;
        /// every extern except createReference and getSensorCount takes it as first argument.
        /// </summary>
        private IntPtr Ref;

        public override int LastError {
            // Returns 0 when no handle exists, so callers can't tell that case from a native
            // result of 0.
            get { return (Ref == IntPtr.Zero) ? 0 : getLastError(Ref); }
        }

        public override bool IsConnected {
            get {
                // Only while started: if the handle was cleared, a new one is created just to
                // answer the query; when not started the answer is false with no native call.
                if(IsStarted) {
                    if(Ref == IntPtr.Zero)
                        Ref = createReference();
                    return isConnected(Ref);
                }
                else
                    return false;
            }
        }

        public override int Exposure {
            get { return base.Exposure; }
            set {
                // The value is always stored in the base class; while stopped, only that stored
                // value changes and the device is not touched.
                base.Exposure = value;
                // if this plugin is running, set the new exposure value
                if(Ref != IntPtr.Zero && IsStarted)
                    setExposure(Ref, value);
            }
        }

        public override int Gain {
            get { return base.Gain; }
            set {
                // Same rule as Exposure: always stored, sent to the device only with a live handle
                // and IsStarted.
                base.Gain = value;
                // if this plugin is running, set the new gain value
                if(Ref != IntPtr.Zero && IsStarted)
                    setGain(Ref, value);
            }
        }

        public override int FrameWidth {
            // Fixed value returned without asking the device or looking at the current window.
            get { return 752; }
        }

        public static int SensorNum {
            get {
                // Static, so it can be read before any instance exists; UseAltEnumeration switches
                // from the native count to a count of connected USB devices matching the given
                // description.
                if(UseAltEnumeration)
                    return Connection.NumUsbDeviceConnected("Solvenex Visual Touch Sensor 3.0");

                return getSensorCount();
            }
        }

        public CySensorWindowsVideoSource3(int index) {
            this.IsStarted = false;
            this.Index = index;
        }

        public override void SwitchFilter(bool b) {
            if(Ref != IntPtr.Zero && IsStarted)
                switchFilter(Ref, b);
        }

        public override void Start() {
            // Index is zero-based against the sensor count, so with 2 sensors Index 0 and 1 start,
            // while Index 2 returns silently without starting or throwing.
            if(CySensorWindowsVideoSource3.SensorNum > Index) {
                if(Ref == IntPtr.Zero)
                    Ref = createReference();
                if(!connectCamera(Ref, Index)) {
                    // On failure the handle is deleted and zeroed so the next Start creates a
                    // fresh one rather than reusing this one.
                    deleteReference(Ref);
                    Ref = IntPtr.Zero;
                    throw new ApplicationException("Could not initialize the device.");
                }

                // The delegate is kept in ImageCb rather than a local because the native side
                // holds only the function pointer; an unreferenced delegate could be
                // garbage-collected while native code still calls it.
                ImageCb = new ImageGrabbedCB(ImageGrabbed);
                setCallback(Ref, Marshal.GetFunctionPointerForDelegate(ImageCb), IntPtr.Zero);

                // OnStopped is registered as the native stopped callback with IntPtr.Zero as user
                // data; it is the code that resets IsStarted and releases the handle.
                SensStoppedCB = new SensorStoppedCB(OnStopped);
                setStoppedCallback(Ref, Marshal.GetFunctionPointerForDelegate(SensStoppedCB), IntPtr.Zero);


                if(!start(Ref)) {
                    deleteReference(Ref);
                    Ref = IntPtr.Zero;
                    throw new ApplicationException("Could not start the device.");
                }

                // IsStarted is set only after every native step succeeded, and it gates all the
                // guarded members below.
                this.IsStarted = true;
            }
        }

        public override void Stop() {
            // Only asks the native side to stop; IsStarted and Ref are left unchanged here and are
            // cleared in OnStopped.
            if(Ref != IntPtr.Zero && IsStarted) {
                if(!stop(Ref)) {
                    throw new ApplicationException("Disconnecting device was not successful!");
                }
            }
        }

        protected override void OnStopped(IntPtr p) {
            // State is cleared before the base handler runs, so anything reacting in
            // base.OnStopped already sees IsStarted false and no handle.
            this.IsStarted = false;
            deleteReference(Ref);
            Ref = IntPtr.Zero;
            base.OnStopped(p);
        }

        protected override unsafe int LoadEEPROM(byte* data, int length) {
            // A result of 0 stands both for a native 0 and for not started; the same holds for
            // SaveEEPROM, ReadI2C and GetBatchId.
            if(Ref != IntPtr.Zero && IsStarted)
                return loadEEPROM(Ref, data, length);
            else
                return 0;
        }

        protected override unsafe int SaveEEPROM(byte* data, int length) {
            if(Ref != IntPtr.Zero && IsStarted)
                return saveEEPROM(Ref, data, length);
            else
                return 0;
        }

        public override bool WriteI2C(byte addr, ushort value) {
            if(Ref != IntPtr.Zero && IsStarted)
                return writeI2C(Ref, addr, value);
            else
                return false;
        }

        public ushort ReadI2C(byte addr) {
            if(Ref != IntPtr.Zero && IsStarted)
                return readI2C(Ref, addr);
            else
                return 0;
        }

        public override bool SetWindow(int x, int y, int width, int height) {
            if(Ref != IntPtr.Zero && IsStarted)
                return setWindow(Ref, x, y, width, height);
            else
                return false;
        }

        public override void SetBinning(int rowBinning, int colBinning) {
            if(Ref != IntPtr.Zero && IsStarted)
                setBinning(Ref, rowBinning, colBinning);
        }

        public override void setMinWindow(int width, int height) {
            // This override shares its name with the extern, but the three-argument call with Ref
            // first resolves to the static extern, not back to this method; setLaser and
            // setTouchMode work the same way.
            if(Ref != IntPtr.Zero && IsStarted)
                setMinWindow(Ref, width, height);
        }
        
        public override void setLaser(bool on) {
            if(Ref != IntPtr.Zero && IsStarted)
                setLaser(Ref, on);
        }
        
        public override void setTouchMode(bool isTouch) {
            if(Ref != IntPtr.Zero && IsStarted)
                setTouchMode(Ref, isTouch);
        }

        public override void SetRobustMode(RobustLevel level) {
            // The enum is passed as its underlying integer, so the native levels are addressed by
            // RobustLevel's numeric values.
            if(Ref != IntPtr.Zero && IsStarted)
                setRobustMode(Ref, (int)level);
        }

        public override int GetBatchId() {
            if(Ref != IntPtr.Zero && IsStarted)
                return getBatchId(Ref);
            else
                return 0;
        }
    }
}
