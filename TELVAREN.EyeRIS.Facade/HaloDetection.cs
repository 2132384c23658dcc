/*
 * Wraps the native `VisualTouch` halo detector for one sensor and reports the result of each
 * camera frame through `HaloDetected`. The constructor creates the native handle, sends the
 * sensor's calibration on a background worker, and subscribes to raw frames. Each frame from the
 * matching sensor is processed, interpreted and turned into groups of halo points under
 * `NativeLock`. After a halo or minor disturbance clears, `Halo` keeps being reported for a
 * further 60 `Ok` frames. `Dispose` unsubscribes, destroys the handle and zeroes `Ref`, so calls
 * still pending under the lock skip native code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.Tools.Maths;
using TELVAREN.EyeRIS.Facade.Facades;
using System.ComponentModel;

namespace TELVAREN.EyeRIS.Facade
{
    public enum HaloResult
    {
        Waiting = 0, //Initial/Waiting
        Halo = 1,
        MinorDisturbance = 2,
        Ok = 3, //No disturbance can be found
        UserResetPending = 4
    }

    /// <summary>
    /// `haloPoints` holds one list per detected group. It is empty when the result is `Waiting` or
    /// `UserResetPending`.
    /// </summary>
    public delegate void HaloDetectionEventHandler(Object sender, List<List<Halo>> haloPoints, HaloResult re, int sensorIdx);
    public class HaloDetection : IDisposable
    {
        #region Variables

        private IntPtr Ref;
        readonly object NativeLock = new object(); // one native call at a time on Ref
        int SensorIdx;
        IBlobEmitter Emitter;
        public event HaloDetectionEventHandler HaloDetected;
        #endregion Variables

        #region Constructor

        public HaloDetection(IBlobEmitter emitter, int sensorIdx)
        {
            GlobalSettings s = GlobalSettings.GetInstance();
            SensorIdx = sensorIdx;
            Emitter = emitter;
            // The extern's parameter names make these values threshold 10, 70 horizontal and 70
            // vertical check points, and 99999 change frames.
            Ref = HaloDetection_Init(s.ImageWidth, s.ImageHeight, 10, 70, 70, 99999);
            ECalibration calib = emitter.GetCalibration(SensorIdx);
            double[] srcd = TypeConverter.VectorsToOneDimArray(calib.SourcePoints);
            double[] dstd = TypeConverter.VectorsToOneDimArray(calib.DestinationPoints);
            // Calibration is applied asynchronously, and `RawData` is subscribed right after.
            // Frames can therefore reach the native detector before calibration lands. The `Ref`
            // check inside the lock skips the call if `Dispose` ran first.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate
            {
                lock (NativeLock)
                    if (Ref != IntPtr.Zero)
                        HaloDetection_SetCalibration(Ref, srcd, dstd, srcd.Length, (int)calib.ScreenWidth, (int)calib.ScreenHeight, calib.H);
            };
            bw.RunWorkerAsync();
            emitter.RawData += new RawDataEventHandler(Emitter_RawData);
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// `LastResult` and `OkCount` implement the hold-off that keeps `Halo` reported for a while
        /// after a disturbance turns `Ok`.
        /// </summary>
        HaloResult LastResult = HaloResult.Ok;
        int OkCount = 0;
        bool IsAdapting = false;

        /// <summary>
        /// Requests adaptation; the flag is passed as `forceAdapt` to each frame until the native
        /// side reports that it adapted.
        /// </summary>
        public void Adapt()
        {
            IsAdapting = true;
        }

        bool HasExposureChanged = false;
        int WaitExposureCount = 0;
        bool IsStarted = false;

        /// <summary>
        /// Moves exposure in steps of 10 toward an average between 60 and 70, and returns true only
        /// when the average is already in that range. After a step it returns false for the next 11
        /// calls before it may step again. Example: average 80 at exposure 100 sets exposure 90. At
        /// exposure 5 the step is not written, yet the wait still starts.
        /// </summary>
        bool AdaptExposure(double lastAvg)
        {
            if (!HasExposureChanged)
            {
                int eTimer = Emitter.Exposure;
                if (lastAvg > 70 && eTimer > 0)
                {
                    eTimer -= 10;
                    if (eTimer > 0)
                        Emitter.Exposure = eTimer;
                    HasExposureChanged = true;
                }
                else if (lastAvg < 60 && eTimer < 1300)
                {
                    eTimer += 10;
                    if (eTimer > 0)
                        Emitter.Exposure = eTimer;
                    HasExposureChanged = true;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                WaitExposureCount++;
                if (WaitExposureCount > 10)
                {
                    HasExposureChanged = false;
                    WaitExposureCount = 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Passes the flattened points together with the number of vectors, not the number of
        /// doubles.
        /// </summary>
        public void SetMaskedPoints(List<EVector> lpoints)
        {
            double[] points = TypeConverter.VectorsToOneDimArray(lpoints);
            lock (NativeLock)
                HaloDetection_SetMaskedPoints(Ref, points, lpoints.Count);
        }

        /// <summary>
        /// The whole native call and the event raise run inside `NativeLock`. Other threads calling
        /// `SetMaskedPoints` or `Dispose` therefore wait until `HaloDetected` subscribers return.
        /// </summary>
        unsafe void Emitter_RawData(object sender, RawDataEventArgs args)
        {
            lock (NativeLock)
            if ((Ref != IntPtr.Zero) && (args.CamIndex == SensorIdx))
            {
                bool wasAdapted = false;
                int fullSize = 0, maxGroupSize = 0;
                double lastavg = 0;
                // The result is indexed as `fullSize` groups of `maxGroupSize` pointers, each to
                // three doubles. All of it is read before this lock is released.
                double*** points = HaloDetection_ProcessImage(Ref, (IntPtr)args.Data, IsAdapting, out wasAdapted, out fullSize, out maxGroupSize, out lastavg);
                if (wasAdapted)
                    IsAdapting = false;
                HaloResult re = (HaloResult)HaloDetection_InterpretLastResults(Ref);
                List<List<Halo>> pointlist = new List<List<Halo>>();
                // Points are collected only for results that carry detection data.
                if (re != HaloResult.UserResetPending && re != HaloResult.Waiting)
                {
                    for (int groupIdx = 0; groupIdx < fullSize; groupIdx++)
                    {
                        var group = new List<Halo>();

                        for (int pointIdx = 0; pointIdx < maxGroupSize; pointIdx++)
                        {

                            // An x or y of -1 marks an empty slot and is skipped. A group with
                            // only empty slots is still added, as an empty list.
                            if (*(points[groupIdx][pointIdx] + 0) == -1 ||
                                *(points[groupIdx][pointIdx] + 1) == -1)
                            {
                                continue;
                            }
                            group.Add(new Halo(*(points[groupIdx][pointIdx] + 0),
                                               *(points[groupIdx][pointIdx] + 1),
                                               *(points[groupIdx][pointIdx] + 2)));
                        }

                        pointlist.Add(group);
                    }
                }
                // Hold-off trace: the first `Ok` after `Halo` sets `OkCount` to 60, reports
                // `Halo`, then decrements it to 59. `Ok` frames 1 to 60 report `Halo`, and frame
                // 61 reports `Ok`. Non-`Ok` frames during the hold-off are also reported as `Halo`
                // and do not decrement the count.
                if ((LastResult == HaloResult.Halo || LastResult == HaloResult.MinorDisturbance) && re == HaloResult.Ok)
                {
                    OkCount = 60;
                }
                if ((HaloDetected != null))
                {
                    if (OkCount <= 0)
                    {
                        this.HaloDetected(this, pointlist, re, SensorIdx);
                        // Resetting to 0 keeps the counter at no lower than -1 after the decrement
                        // below.
                        OkCount = 0;
                    }
                    else
                    {
                        this.HaloDetected(this, pointlist, HaloResult.Halo, SensorIdx);
                    }
                }
                LastResult = re;
                // The decrement happens even with no subscribers, so the hold-off still expires.
                if (re == HaloResult.Ok)
                    OkCount--;
            }
        }

        /// <summary>
        /// Unsubscribes first so no new frames arrive. The handle is then destroyed under the lock,
        /// so a frame or calibration call already in progress finishes before it.
        /// </summary>
        public void Dispose()
        {
            Emitter.RawData -= new RawDataEventHandler(Emitter_RawData);
            lock (NativeLock)
            {
                HaloDetection_Destroy(Ref);
                Ref = IntPtr.Zero;
            }
        }

        #endregion

        #region  external functions

        /// <summary>
        /// All detector entry points use the cdecl convention of the `VisualTouch` library.
        /// </summary>
        [DllImport("VisualTouch", CallingConvention = CallingConvention.Cdecl)]
        protected static extern IntPtr HaloDetection_Init(int sensorWidth, int sensorheight,
                                                     int threshold, int nCheckPointsH,
                                                     int nCheckPointsV, int nChangeFrames);
        [DllImport("VisualTouch", CallingConvention = CallingConvention.Cdecl)]
        protected static extern void HaloDetection_Destroy(IntPtr r);

        [DllImport("VisualTouch", CallingConvention = CallingConvention.Cdecl)]
        protected static extern void HaloDetection_SetCalibration(IntPtr r,
                                                                  Double[] src,
                                                                  Double[] dst,
                                                                  int length,
                                                                  int screenWidth,
                                                                  int screenHeight,
                                                                  int h);

        [DllImport("VisualTouch", CallingConvention = CallingConvention.Cdecl)]
        protected static extern void HaloDetection_SetMaskedPoints(IntPtr r,
                                                                  Double[] points,
                                                                  int length);

        [DllImport("VisualTouch", CallingConvention = CallingConvention.Cdecl)]
        unsafe protected static extern double*** HaloDetection_ProcessImage(IntPtr r, IntPtr data, bool forceAdapt, out bool wasAdapted, out int fullSize, out int maxGroupSize, out double avg);

        [DllImport("VisualTouch", CallingConvention = CallingConvention.Cdecl)]
        unsafe protected static extern int HaloDetection_InterpretLastResults(IntPtr r);

        [DllImport("VisualTouch", CallingConvention = CallingConvention.Cdecl)]
        protected static extern void HaloDetection_SetDebug(IntPtr r, Boolean isDebug);

        #endregion  external functions
    }
}
