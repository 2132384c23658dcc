using System;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;

namespace TELVAREN.EyeRIS.Facade
{
    /// <summary>
    /// Handler for ProcessingTime; the payload arrives as ProcessingDetails.
    /// </summary>
    public delegate void ProcessingEventHandler(object sender, ProcessingDetails args);

    /// <summary>
    /// Handler for RawData; the payload arrives as RawDataEventArgs.
    /// </summary>
    public delegate void RawDataEventHandler(object sender, RawDataEventArgs args);

    /// <summary>
    /// A source of blobs: one sensor, or several joined.
    /// </summary>
    public interface IBlobEmitter
    {
        /// <summary>
        /// BlobDown, BlobMove, BlobUp and RawBlobs share BlobEventHandler, so one method can
        /// subscribe to any of them.
        /// </summary>
        event BlobEventHandler BlobDown;
        event BlobEventHandler BlobMove;
        event BlobEventHandler BlobUp;
        event BlobEventHandler RawBlobs;
        event EventHandler Stopped;
        event EventHandler ModeChanged;
        event ProcessingEventHandler ProcessingTime;
        event RawDataEventHandler RawData;

        int SensorID { get; }
        int LastError { get; }
        ECalibration Calibration { get; set; }
        Priority BlobPriority { get; set; }
        Modes Mode { get; set; }
        int AntiFlickerRepeat { get; set; }
        int Exposure { get; set; }
        int Gain { get; set; }
        bool IsCalibrated { get; set; }
        bool IsConnected { get; }
        bool IsRunning { get; }
        bool IsEnabled { get; set; }
        bool IsDebug { get; set; }
        LaserCurtainMode LCMode { get; set; }
        bool IsWhiteboard { get; set; }
        LaserCurtainMode LCAutoSenseMode { get; set; }
        int Width { get; }
        int Height { get; }

        void Start(int index);
        void Stop();
        void UpdateCroppingPoly(bool reset, bool pause);
        void SetLaserDemoMode(bool inverted);
        void Crop(int index, int colStart, int colEnd, int rowStart, int rowEnd);
        void Unshift();
        void ShowUndistortionDebug();
        void UpdateExtraUndistortionParams();
        void UpdateEngineParams(bool pause);
        void SetSettings(ESensorSettings settings);
        ECalibration GetCalibration(int idx);
        bool LoadCalibration(int sw, int sh, IResolutionChangeNotifier notifier);
        bool SaveCalibration(int sw, int sh);
        void DeleteCalibration();
        void SwitchFilter(bool b);
        void EmulateClick(int x, int y);
        void ResetBackgroundTable();
        void SetLaser(bool state);
    }
}
