using System;
using System.Collections.Generic;
using TELVAREN.Tools.Maths;

namespace TELVAREN.VideoDev
{
	/// <summary>
	/// Color space declaration
	/// Currently RGB24 and YUY2 are
	/// supported.
	/// </summary>
	public enum ColorSpace
	{
        RGB24,
        YUY2
    }

    public enum DeviceModel
    {
        E2,
        E3,
        E4,
        FireFlyMV
    }
    
    public enum RobustLevel
    {
        /// <summary>
        /// FullSpeed is 0, so a RobustLevel that was never set reads as FullSpeed.
        /// </summary>
        FullSpeed = 0,
        MediumRobust,
        VeryRobust,
		SuperRobust
	}

    /// <summary>
    /// Inside this namespace this name hides System.ValueType, so code here that needs the
    /// framework type must qualify it.
    /// </summary>
    public enum ValueType
    {
        /// <summary>
        /// Absolute is 0, so it is the default of an unset ValueType.
        /// </summary>
        Absolute = 0,
        Relative
    }

	/// <summary>
	/// New frame delegate declaration
	/// </summary>
	public delegate void NewFrameHandler(object sender, IntPtr frame);

	/// <summary>
	/// Video source interface
	/// </summary>
	public interface IVideoSource
	{
		event NewFrameHandler NewFrame;
        event System.EventHandler Stopped;

		/// <summary>
		/// Start the Video Source. Will start throwing events
		/// for every new frame.
		/// <para>You might want to use the <see cref="Stop" /> method
		/// to shutdown the sensor properly.</para>
		/// </summary>
		void Start();

		/// <summary>
		/// Stops the sensor and cleans all allocated memory.
		/// </summary>
		void Stop();

		/// <summary>
		/// Returns true if the sensor is connected to windows.
		/// </summary>
		bool IsConnected
		{
			get;
		}

		/// <summary>
		/// Gets our index as defined by creation
		/// </summary>
		int Index
		{
			get;
		}

        int Exposure
        {
            get;
            set;
        }

        int Gain
        {
            get;
            set;
        }

		void SwitchFilter(bool b);

		bool SetWindow(int x, int y, int width, int height);

		void SetRobustMode(RobustLevel level);

		void SetBinning(int rowBinning, int colBinning);

		void setMinWindow(int width, int height);
		void setLaser(bool on);
		void setTouchMode(bool isTouch);
		void SavePoints(IList<EVector> points);
		IList<EVector> LoadPoints();
		void SaveData(IList<double> data);
		IList<double> LoadData();
		/// <summary>
		/// The parameter types limit a write to a one-byte address and a 16-bit value.
		/// </summary>
		bool WriteI2C(byte addr, ushort value);
		int GetBatchId();

        int FrameWidth
        {
            get;
        }

        int FrameHeight
        {
            get;
        }

        int LastError
        {
            get;
        }
    }
}
