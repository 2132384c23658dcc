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

        private IntPtr m_id;

        public override int LastError {
            get { return (m_id == IntPtr.Zero) ? 0 : getLastError(m_id); }
        }

        public override bool IsConnected {
            get {
                if(IsStarted) {
                    if(m_id == IntPtr.Zero)
                        m_id = createReference();
                    return isConnected(m_id);
                }
                else
                    return false;
            }
        }

        public override int Exposure {
            get { return base.Exposure; }
            set {
                base.Exposure = value;
                // if this plugin is running, set the new exposure value
                if(m_id != IntPtr.Zero && IsStarted)
                    setExposure(m_id, value);
            }
        }

        public override int Gain {
            get { return base.Gain; }
            set {
                base.Gain = value;
                // if this plugin is running, set the new gain value
                if(m_id != IntPtr.Zero && IsStarted)
                    setGain(m_id, value);
            }
        }

        public override int FrameWidth {
            get { return 752; }
        }

        public static int SensorNum {
            get {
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
            if(m_id != IntPtr.Zero && IsStarted)
                switchFilter(m_id, b);
        }

        public override void Start() {
            if(CySensorWindowsVideoSource3.SensorNum > Index) {
                if(m_id == IntPtr.Zero)
                    m_id = createReference();
                if(!connectCamera(m_id, Index)) {
                    deleteReference(m_id);
                    m_id = IntPtr.Zero;
                    throw new ApplicationException("Could not initialize the device.");
                }

                ImageCb = new ImageGrabbedCB(ImageGrabbed);
                setCallback(m_id, Marshal.GetFunctionPointerForDelegate(ImageCb), IntPtr.Zero);

                SensStoppedCB = new SensorStoppedCB(OnStopped);
                setStoppedCallback(m_id, Marshal.GetFunctionPointerForDelegate(SensStoppedCB), IntPtr.Zero);


                if(!start(m_id)) {
                    deleteReference(m_id);
                    m_id = IntPtr.Zero;
                    throw new ApplicationException("Could not start the device.");
                }

                this.IsStarted = true;
            }
        }

        public override void Stop() {
            if(m_id != IntPtr.Zero && IsStarted) {
                if(!stop(m_id)) {
                    throw new ApplicationException("Disconnecting device was not successful!");
                }
            }
        }

        protected override void OnStopped(IntPtr p) {
            this.IsStarted = false;
            deleteReference(m_id);
            m_id = IntPtr.Zero;
            base.OnStopped(p);
        }

        protected override unsafe int LoadEEPROM(byte* data, int length) {
            if(m_id != IntPtr.Zero && IsStarted)
                return loadEEPROM(m_id, data, length);
            else
                return 0;
        }

        protected override unsafe int SaveEEPROM(byte* data, int length) {
            if(m_id != IntPtr.Zero && IsStarted)
                return saveEEPROM(m_id, data, length);
            else
                return 0;
        }

        public override bool WriteI2C(byte addr, ushort value) {
            if(m_id != IntPtr.Zero && IsStarted)
                return writeI2C(m_id, addr, value);
            else
                return false;
        }

        public ushort ReadI2C(byte addr) {
            if(m_id != IntPtr.Zero && IsStarted)
                return readI2C(m_id, addr);
            else
                return 0;
        }

        public override bool SetWindow(int x, int y, int width, int height) {
            if(m_id != IntPtr.Zero && IsStarted)
                return setWindow(m_id, x, y, width, height);
            else
                return false;
        }

        public override void SetBinning(int rowBinning, int colBinning) {
            if(m_id != IntPtr.Zero && IsStarted)
                setBinning(m_id, rowBinning, colBinning);
        }

        public override void setMinWindow(int width, int height) {
            if(m_id != IntPtr.Zero && IsStarted)
                setMinWindow(m_id, width, height);
        }
        
        public override void setLaser(bool on) {
            if(m_id != IntPtr.Zero && IsStarted)
                setLaser(m_id, on);
        }
        
        public override void setTouchMode(bool isTouch) {
            if(m_id != IntPtr.Zero && IsStarted)
                setTouchMode(m_id, isTouch);
        }

        public override void SetRobustMode(RobustLevel level) {
            if(m_id != IntPtr.Zero && IsStarted)
                setRobustMode(m_id, (int)level);
        }

        public override int GetBatchId() {
            if(m_id != IntPtr.Zero && IsStarted)
                return getBatchId(m_id);
            else
                return 0;
        }
    }
}
