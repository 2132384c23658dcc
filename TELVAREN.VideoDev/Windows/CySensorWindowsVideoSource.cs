/*
 * Exposes a native sensor library as a VideoSource through P/Invoke. A native handle is created
 * lazily, either by IsConnected or by Start. Start registers frame and stop callbacks, initializes
 * the device and starts it, and sets exposure to 15. If a step fails, the handle is freed and an
 * exception is thrown. Most device operations reach native code only while a handle exists and the
 * source is started. Otherwise they do nothing, or return 0 or false. Stop only asks the device to
 * stop; the native stop callback then runs OnStopped, which frees the handle.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using TELVAREN.VideoDev;
using System.Text;
using System.Management;
using TELVAREN.Tools.Maths;

namespace TELVAREN.VideoDev.Windows
{
    public class CySensorWindowsVideoSource : VideoSource
    {
        [DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr createReference();

        [DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void deleteReference(IntPtr r);

        [DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool initialize(IntPtr ptr, int num);

        [DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool start(IntPtr ptr);

        [DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool stop(IntPtr ptr);

        [DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void setStoppedCallback(IntPtr ptr, IntPtr cb, IntPtr obj);

		[DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern unsafe byte* getImage(IntPtr ptr);

        [DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void setExposure(IntPtr ptr, int exposure);

        [DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void releaseImage(IntPtr p);

		[DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setCallback(IntPtr r, IntPtr callback, IntPtr obj);

		[DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void switchFilter(IntPtr r, bool b);

        [DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int saveEEPROM(IntPtr r, IntPtr data, int length);

		[DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int loadEEPROM(IntPtr r, IntPtr data, int length);

		[DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int getSensorCount();

		[DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void getName(IntPtr r, StringBuilder name);

		[DllImport("AlignmentFilterLib.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void Process(IntPtr img);

		[DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern bool writeI2C(IntPtr r, byte addr, ushort value);

		[DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern bool isConnected(IntPtr ptr);

		[DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern bool setWindow(IntPtr r, int x, int y, int width, int height);

		[DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void setRobustMode(IntPtr r, int level);

		[DllImport("CySensor.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int getLastError(IntPtr r);

		/// <summary>
		/// Native instance handle; IntPtr.Zero means no instance exists, and every guarded call
		/// checks this before reaching native code.
		/// </summary>
		private IntPtr Ref;

		public override int LastError
		{
			get
			{
				// Without a handle there is nothing to query, so 0 is reported.
				return Ref == IntPtr.Zero ? 0 : getLastError(Ref);
			}
		}

		public override bool IsConnected
		{
			get
			{
				// Reading this property creates the native instance as a side effect, and a later
				// Start reuses that same handle.
				if (Ref == IntPtr.Zero)
					Ref = createReference();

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
				// The value is stored in the base before forwarding. A value set before Start is
				// kept locally but not sent, and Start then overwrites it with 15.
				base.Exposure = value;
				SetExposure(value);
			}
		}

		public override int Gain
		{
			get
			{
				return base.Gain;
			}

			set
			{
				// Gain is only stored in the base and is never sent to the device.
				base.Gain = value;
			}
		}

        /**
	 * The resulting frame's width.
	 */
        public override int FrameWidth
        {
			get
			{
				// Fixed at 640 whatever window SetWindow requests.
				return 640;
			}
		}
		
        public static int SensorNum
        {
			get
			{
				// The alternate path counts connected USB devices that match a fixed device name,
				// instead of asking the native library for its count.
				if (VideoSource.UseAltEnumeration)
					return Connection.NumUsbDeviceConnected("Solvenex Visual Touch Sensor 2.0");
				else
					return getSensorCount();
			}
		}

		/// <summary>
		/// The constructor does not touch native code; the handle is created by IsConnected or
		/// Start.
		/// </summary>
		public CySensorWindowsVideoSource(int index)
		{
			IsStarted = false;
			Index = index;
		}

		public string GetName()
		{
			// The name is read into a buffer with a capacity of 100 characters.
			StringBuilder s = new StringBuilder(100);
			getName(Ref, s);
			return s.ToString();
		}

		public override void Start()
		{
			// If Index is not below the sensor count, Start does nothing and IsStarted stays
			// false. For example, Index 1 with one sensor connected starts nothing.
			if (SensorNum > Index)
			{
				if (Ref == IntPtr.Zero)
					Ref = createReference();
				Console.WriteLine(" reference: " + Ref.ToString());
				// Keeping the delegates referenced in ImageCb and SensStoppedCB stops the garbage
				// collector from collecting them while native code holds their function pointers.
				ImageCb = new ImageGrabbedCB(ImageGrabbed);
				setCallback(Ref, Marshal.GetFunctionPointerForDelegate(ImageCb), IntPtr.Zero);

				SensStoppedCB = new SensorStoppedCB(OnStopped);
				setStoppedCallback(Ref, Marshal.GetFunctionPointerForDelegate(SensStoppedCB), IntPtr.Zero);

				//now initialize our device
				if (!initialize(Ref, Index))
				{
					// Freeing and clearing the handle on failure lets a later Start begin with a
					// new instance.
					deleteReference(Ref);
					Ref = IntPtr.Zero;
					throw new ApplicationException("Could not initialize the device.");
				}

				//start our device
				if (!start(Ref))
				{
					deleteReference(Ref);
					Ref = IntPtr.Zero;
					throw new ApplicationException("Could not start the device.");
				}
				// Writing 15 both to the device and to the base keeps the Exposure getter in step
				// with the hardware.
				setExposure(Ref, 15);
				base.Exposure = 15;
				IsStarted = true;
                Console.WriteLine("Sensor started reference: " + Ref.ToString());
			}
		}

		public override void Stop()
		{
			// Stop neither clears IsStarted nor frees the handle; both happen in OnStopped once
			// the native side reports the stop.
			if (Ref != IntPtr.Zero && IsStarted)
			{
				//stop our device
				if (!stop(Ref))
				{
					throw new ApplicationException("Disconnecting device was not successful!");
				}
			}
		}

        /// <summary>
		/// Called when the video sensor has stopped
		/// </summary>
		/// <param name="p">The aborted reason</param>
		protected override void OnStopped(IntPtr p)
		{
			// After this runs, the next Start must create a new native instance.
			IsStarted = false;
			deleteReference(Ref);
			Ref = IntPtr.Zero;
			base.OnStopped(p);
		}

		public unsafe IntPtr GetImage()
		{
			// Wraps the native frame pointer without checking Ref or whether the source is
			// started.
			return new IntPtr(getImage(Ref));
		}

		public override void SwitchFilter(bool b)
		{
			if (Ref != IntPtr.Zero && IsStarted)
				switchFilter(Ref, b);
		}

		public void SetExposure(int exp)
		{
			if (Ref != IntPtr.Zero && IsStarted)
				setExposure(Ref, exp);
		}

		/// <summary>
		/// Unlike SensorNum, this always asks the native library and ignores UseAltEnumeration.
		/// </summary>
		public static int GetCount()
		{
			return getSensorCount();
		}

		protected override unsafe int SaveEEPROM(byte* data, int length)
		{
            // When not started, 0 is returned instead of a native byte count or status.
            if (Ref != IntPtr.Zero && IsStarted)
			    return saveEEPROM(Ref, new IntPtr(data), length);
			else
				return 0;
		}

		protected override unsafe int LoadEEPROM(byte* data, int length)
		{
            if (Ref != IntPtr.Zero && IsStarted)
                return loadEEPROM(Ref, new IntPtr(data), length);
			else
				return 0;
		}

		public override bool WriteI2C(byte addr, ushort value)
		{
			// When not started, false is returned as if the write had failed.
			if (Ref != IntPtr.Zero && IsStarted)
				return writeI2C(Ref, addr, value);
			else
				return false;
		}

		public override bool SetWindow(int x, int y, int width, int height)
		{
			if (Ref != IntPtr.Zero && IsStarted)
				return setWindow(Ref, x, y, width, height);
			else
				return false;
		}

        public override void SetRobustMode(RobustLevel level)
        {
            // The enum is passed as its integer value, from FullSpeed 0 to SuperRobust 3.
            if (Ref != IntPtr.Zero && IsStarted)
                setRobustMode(Ref, (int)level);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ImageCallback(IntPtr img);

        public delegate void NewImageHandler(object sender, IntPtr img);
    }
}
