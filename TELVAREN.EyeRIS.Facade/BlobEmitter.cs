using System;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;

namespace TELVAREN.EyeRIS.Facade
{
    public abstract class BlobEmitter : IBlobEmitter
    {
        LaserCurtainMode _LCMode;
        bool _IsWhiteboard;
        LaserCurtainMode _LCAutoSenseMode;
        Priority _BlobPriority = Priority.DontCare;
        Modes _Mode = Modes.MultiTouch;
        int _AntiFlickerRepeat;
        bool _IsEnabled = true;
        bool _IsDebug;
        bool _IsCalibrated;
        ECalibration _Calibration;

        public event BlobEventHandler BlobDown;
        public event BlobEventHandler BlobMove;
        public event BlobEventHandler BlobUp;
        public event BlobEventHandler RawBlobs;
        public event EventHandler Stopped;
        public event EventHandler ModeChanged;
        public event ProcessingEventHandler ProcessingTime;
        public event RawDataEventHandler RawData;

        public bool IsSwapBlobIds { get; set; }
        public int SensorID { get; protected set; }

        #region Plain properties

        public virtual LaserCurtainMode LCMode { get { return _LCMode; } set { _LCMode = value; } }
        public virtual bool IsWhiteboard { get { return _IsWhiteboard; } set { _IsWhiteboard = value; } }
        public virtual LaserCurtainMode LCAutoSenseMode { get { return _LCAutoSenseMode; } set { _LCAutoSenseMode = value; } }
        public virtual Priority BlobPriority { get { return _BlobPriority; } set { _BlobPriority = value; } }
        public virtual Modes Mode { get { return _Mode; } set { _Mode = value; } }
        public virtual int AntiFlickerRepeat { get { return _AntiFlickerRepeat; } set { _AntiFlickerRepeat = value; } }
        public virtual bool IsEnabled { get { return _IsEnabled; } set { _IsEnabled = value; } }
        public virtual bool IsDebug { get { return _IsDebug; } set { _IsDebug = value; } }
        public virtual bool IsCalibrated { get { return _IsCalibrated; } set { _IsCalibrated = value; } }
        public virtual ECalibration Calibration { get { return _Calibration; } set { _Calibration = value; } }

        #endregion

        #region One sensor

        public virtual void Start(int index)
        {
            SensorID = index;
            Start();
        }

        public virtual ECalibration GetCalibration(int idx)
        {
            return Calibration;
        }

        public virtual void SetCalibration(int idx, ECalibration calib)
        {
            Calibration = calib;
        }

        public virtual bool SaveCalibration(int idx, int sw, int sh)
        {
            return SaveCalibration(sw, sh);
        }

        public virtual void UpdateEngineParams(bool pause, int sensorIdx)
        {
            UpdateEngineParams(pause);
        }

        #endregion

        #region Abstract

        public abstract int LastError { get; }
        public abstract int Exposure { get; set; }
        public abstract int Gain { get; set; }
        public abstract BoardModel Model { get; }
        public abstract bool IsConnected { get; }
        public abstract bool IsRunning { get; }
        public abstract int Width { get; }
        public abstract int Height { get; }

        public abstract void Start();
        public abstract void Stop();
        public abstract void UpdateCroppingPoly(bool reset, bool pause);
        public abstract void SetLaserDemoMode(bool inverted);
        public abstract void Crop(int index, int colStart, int colEnd, int rowStart, int rowEnd);
        public abstract void Unshift();
        public abstract void ShowUndistortionDebug();
        public abstract void UpdateExtraUndistortionParams();
        public abstract void UpdateEngineParams(bool pause);
        public abstract void SetSettings(ESensorSettings settings);
        public abstract bool LoadCalibration(int sw, int sh, IResolutionChangeNotifier notifier);
        public abstract bool SaveCalibration(int sw, int sh);
        public abstract void DeleteCalibration();
        public abstract void SwitchFilter(bool b);
        public abstract void EmulateClick(int x, int y);
        public abstract void ResetBackgroundTable();
        public abstract void SetLaser(bool state);

        #endregion

        #region Raisers

        protected void OnBlobDown(BlobEventArgs args)
        {
            if (BlobDown != null)
                BlobDown(this, args);
        }

        protected void OnBlobMove(BlobEventArgs args)
        {
            if (BlobMove != null)
                BlobMove(this, args);
        }

        protected void OnBlobUp(BlobEventArgs args)
        {
            if (BlobUp != null)
                BlobUp(this, args);
        }

        protected void OnRawBlobs(BlobEventArgs args)
        {
            if (RawBlobs != null)
                RawBlobs(this, args);
        }

        protected unsafe void OnRawData(byte* data, int camIndex)
        {
            if (RawData != null)
                RawData(this, new RawDataEventArgs(data, camIndex));
        }

        protected void OnProcessingTime(ProcessingDetails details)
        {
            if (ProcessingTime != null)
                ProcessingTime(this, details);
        }

        protected void OnInputModeChanged(int mode)
        {
            if (ModeChanged != null)
                ModeChanged(mode, EventArgs.Empty);
        }

        protected void OnStopped()
        {
            if (Stopped != null)
                Stopped(this, EventArgs.Empty);
        }

        #endregion
    }
}
