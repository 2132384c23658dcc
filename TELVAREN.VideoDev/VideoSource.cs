/*
 * Base class for sensor video sources, with a static factory and sensor count that both switch on
 * the global Model and the current OS. Subclasses register native callbacks that reach
 * ImageGrabbed and OnStopped, and these raise the NewFrame and Stopped events. Points and doubles
 * are stored in device EEPROM as a 4-byte count followed by 8-byte doubles. SaveData and LoadData
 * require IsStarted and the subclass's EEPROM overrides. Most other virtual members are no-ops,
 * return fixed defaults or throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DirectShowLib;
using System.IO;

namespace TELVAREN.VideoDev
{
    public abstract class VideoSource : IVideoSource
    {
        /// <summary>
        /// Not read or written in this class.
        /// </summary>
        protected IntPtr NativeHandle = IntPtr.Zero;

        private int _Exposure;
        private int _Gain;

        /// <summary>
        /// Try to connect to device index. Returns null if not success.
        /// </summary>
        /// <param name="index">Index of the device.</param>
        /// <returns>Returns null if not success.</returns>
        public static VideoSource Connect(int index)
        {
            VideoSource source = null;

            // On Windows, E2 uses the first sensor class and E3 and E4 use the second; elsewhere
            // only E2 and E3 have a case, so E4 yields null.
            if (Helper.OSHelper.GetCurrentOS() == Enums.OS.Windows)
            {
                // An index at or beyond the count returns null; for example, with one sensor only
                // index 0 creates a source.
                if (SensorNum > index)
                {

                    switch (Model)
                    {


                        case DeviceModel.E2:
                            source = new Windows.CySensorWindowsVideoSource(index);
                            break;

                        case DeviceModel.E3:
                        case DeviceModel.E4:
                            source = new Windows.CySensorWindowsVideoSource3(index);
                            break;

                    }
                }
            }
            else
            {
                if (SensorNum > index)
                {

 

                    switch (Model)
                    {


                        case DeviceModel.E2:
                            source = new CySensorUnixVideoSource(index);
                            break;

                        case DeviceModel.E3:
                            source = new CySensorUnixVideoSource3(index);
                            break;

                    }
                }
            }

            return source;
        }

        /// <summary>
        /// Index of the connected device. -1 if not connected.
        /// </summary>
        public int Index { get; protected set; }

        /// <summary>
        /// Defaults to false; the sensor subclasses override it with a native query.
        /// </summary>
        public virtual bool IsConnected
        {
            get { return false; }
        }

        public virtual int LastError
        {
            get { return 0; }
        }

        /// <summary>
        /// The sensor subclasses override this to also send the value to native code.
        /// </summary>
        public virtual int Exposure
        {
            get
            {
                return _Exposure;
            }
            set
            {
                _Exposure = value;
            }
        }
        public virtual int Gain
        {
            get
            {
                return _Gain;
            }
            set
            {
                _Gain = value;
            }
        }

        public static bool UseAltEnumeration { get; set; }

        /// <summary>
        /// Gets the sensor count connected to system. Returns 0 if all connected sensors
        /// are already under use. Assumes disconnected all streams if returns > 0
        /// </summary>
        public static int SensorNum
        {
            // The result depends on the Model field, which must be set first; any model without a
            // case returns 0.
            get
            {
                if (Helper.OSHelper.GetCurrentOS() == Enums.OS.Windows)
                {
                    switch (Model)
                    {


                        case DeviceModel.E2:

                            return Windows.CySensorWindowsVideoSource.SensorNum;

                        case DeviceModel.E3:

                            return Windows.CySensorWindowsVideoSource3.SensorNum;

                        case DeviceModel.E4:
                            return Windows.CySensorWindowsVideoSource3.SensorNum;


                        default:
                            return 0;



                    }


                }


                // Non-Windows path: E4 has no case here and falls through to 0.
                switch (Model)
                {

                    case DeviceModel.E2:

                        return CySensorUnixVideoSource.SensorNum;

                    case DeviceModel.E3:

                        return CySensorUnixVideoSource3.SensorNum;



                }
                return 0;

            }
        }

        /// <summary>
        /// Defaults of 1024 by 768; CySensorUnixVideoSource3 overrides only the width.
        /// </summary>
        public virtual int FrameWidth
        {
            get
            {
                return 1024;
            }
        }

        public virtual int FrameHeight
        {
            get
            {
                return 768;
            }
        }

        public virtual void Start()
        {
            // Subclass overrides of Start set IsStarted themselves after their native steps
            // succeed.
            IsStarted = true;
        }

        public virtual void Stop()
        {
            IsStarted = false;
        }

        /// <summary>
        /// These defaults make SaveData and LoadData throw NotSupportedException on a subclass that
        /// does not override them.
        /// </summary>
        protected virtual unsafe int LoadEEPROM(byte* data, int length)
        {
            throw new NotSupportedException();
        }

        protected virtual unsafe int SaveEEPROM(byte* data, int length)
        {
            throw new NotSupportedException();
        }

        public virtual void SwitchFilter(bool b)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Manually setting image window if you wish.(not used now)
        /// </summary>
        public virtual bool SetWindow(int x, int y, int width, int height)
        {
            return false;

        }


        /// <summary>
        /// Set's binning
        /// </summary>
        public virtual void SetBinning(int rowBinning, int colBinning)
        {

        }

        public virtual void setMinWindow(int width, int height)
        {

        }

        public virtual void setLaser(bool on)
        {

        }
        public virtual void setTouchMode(bool isTouch)
        {

        }

        public virtual int GetBatchId()
        {
            return -1;
        }

        public virtual void SetRobustMode(RobustLevel level)
        {

        }

        public virtual bool WriteI2C(byte addr, UInt16 value)
        {
            return false;
        }

        /// <summary>
        /// Flattens each point into X then Y; for example, three points become six doubles.
        /// </summary>
        public void SavePoints(IList<Tools.Maths.EVector> points)
        {
            IList<double> pData = new List<double>();
            foreach (Tools.Maths.EVector p in points)
            {
                pData.Add(p.X);
                pData.Add(p.Y);
            }
            this.SaveData(pData);
        }

        /// <summary>
        /// Raises Stopped with null event arguments.
        /// </summary>
        protected virtual void OnStopped(IntPtr p)
        {
            Console.WriteLine("Stopped");
            if (Stopped != null)
                Stopped(this, null);
        }

        /// <summary>
        /// The second native pointer is ignored; only the image pointer reaches subscribers.
        /// </summary>
        protected virtual void ImageGrabbed(IntPtr img, IntPtr p)
        {
            OnNewFrame(img);
        }

        public IList<Tools.Maths.EVector> LoadPoints()
        {
            IList<double> dPoints = LoadData();
            IList<Tools.Maths.EVector> points = new List<Tools.Maths.EVector>();
            // Pairs values in order and drops an odd trailing value; for example, five values give
            // two points.
            for (int i = 0; i < dPoints.Count; i += 2)
            {
                if (i + 1 < dPoints.Count)
                    points.Add(new Tools.Maths.EVector(dPoints[i], dPoints[i + 1]));
            }
            return points;
        }

        public unsafe void SaveData(IList<double> data)
        {
            if (!IsStarted)
                throw new ApplicationException("Device is not started yet.");

            // An odd count is padded with one zero double. For example, three values give (3 + 1)
            // * 8 + 4 = 36 bytes.
            int extra = 0;
            if (data.Count % 2 != 0)
                extra = 1;
            byte[] b = new byte[(data.Count + extra) * 8 + 4];
            using (BinaryWriter bw = new BinaryWriter(new MemoryStream(b)))
            {
                // The stored count is the real count, not counting the padding, so LoadData reads
                // back exactly the values saved.
                bw.Write(data.Count);
                for (int i = 0; i < data.Count; i++)
                {
                    bw.Write(data[i]);
                }
                if (extra > 0)
                    bw.Write(0.0);
            }
            int ret = -1;
            // The buffer is pinned so native code receives a stable address; even an empty list
            // gives a 4-byte buffer, so b[0] exists.
            fixed (byte* ptr = &b[0])
            {
                ret = SaveEEPROM(ptr, b.Length);
            }
            // Only -1 is treated as failure; any other return counts as success.
            if (ret == -1)
                throw new ApplicationException("Could not save data to EEPROM!");
        }

        public unsafe IList<double> LoadData()
        {
            if (!IsStarted)
                throw new ApplicationException("Device is not started yet.");
            Console.WriteLine("Load data");
            // A small first read fetches the header so the full buffer can be sized; only its
            // first 4 bytes are used.
            byte[] data = new byte[14];
            int count = 0;

            fixed (byte* ptr = &data[0])
            {
                int ret = LoadEEPROM(ptr, data.Length);
                if (ret >= 0)
                {
                    using (BinaryReader br = new BinaryReader(new MemoryStream(data)))
                    {
                        count = br.ReadInt32();
                        // Counts outside 0 to 4095 are rejected as unreadable data.
                        if (count >= 4096 || count < 0)
                            throw new ApplicationException("Could not load data from EEPROM!");
                    }
                }
                else
                {
                    throw new ApplicationException("Could not load data from EEPROM!");
                }
            }
            IList<double> values = new List<double>();
            // Sized as the 4-byte header, count doubles and 12 spare bytes; for example, a count
            // of 3 gives 40 bytes.
            byte[] deviceData = new byte[count * 8 + 16];

            fixed (byte* ptr = &deviceData[0])
            {
                int ret = LoadEEPROM(ptr, deviceData.Length);
                if (ret >= 0)
                {
                    int i = 0;
                    using (BinaryReader br = new BinaryReader(new MemoryStream(deviceData)))
                    {
                        // Skips the header count that was already read.
                        br.ReadInt32();
                        // Stops at count values or at the end of the stream, whichever comes
                        // first, so a count of 0 returns an empty list.
                        while (i < count && br.BaseStream.Length > br.BaseStream.Position)
                        {
                            values.Add(br.ReadDouble());
                            i++;
                        }
                    }
                }
                else
                {
                    throw new ApplicationException("Could not load data from EEPROM!");
                }
            }
            return values;
        }



        public event NewFrameHandler NewFrame;

        protected void OnNewFrame(IntPtr img)
        {
            if (this.NewFrame != null)
                this.NewFrame(this, img);
        }

        public event EventHandler Stopped;

        /// <summary>
        /// Cdecl matches the calling convention the native libraries use for these callbacks.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate void ImageGrabbedCB(IntPtr img, IntPtr r);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate void SensorStoppedCB(IntPtr r);

        /// <summary>
        /// Subclasses keep the delegates they register with native code in these fields, which
        /// keeps them alive while native code can call them.
        /// </summary>
        protected ImageGrabbedCB ImageCb;
        protected SensorStoppedCB SensStoppedCB;

        protected VideoSource()
        {
        }

        /// <summary>
        /// Set by the subclass Start overrides; the guarded members check it.
        /// </summary>
        protected bool IsStarted;

        /// <summary>
        /// Global for all instances; Connect and SensorNum switch on it, so it must hold the
        /// intended model before either is used.
        /// </summary>
        public static DeviceModel Model;
    }
}
