using System;
using System.Collections.Generic;
using System.Linq;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.Tools;
using TELVAREN.VideoDev;
using TELVAREN.Tools.Maths;
using System.Threading;
using System.Runtime.CompilerServices;
using TELVAREN.EyeRIS.Facade;

namespace TELVAREN.EyeRIS.Facade.Facades
{
    /// <summary>
    /// Combines several IBlobEmitter sensors into one emitter. Setters fan each value out to every
    /// sensor, and getters either read the first sensor or combine the readings of all of them.
    /// Blob events from the sensors are relayed through handlers that tag each blob with its
    /// sensor. While calibrated, those handlers also merge touches that two sensors report at
    /// nearly the same screen point into a single contact.
    /// </summary>
    public class MultiSensorFacade : BlobEmitter
    {
        /// <summary>
        /// Cached so the getter can answer even when no sensor exists yet; the setter also pushes
        /// the value to every sensor.
        /// </summary>
        Priority _BlobPriority = Priority.DontCare;
        Modes _Mode = Modes.MultiTouch;
        int _AntiFlickerRepeat = 0;
        /// <summary>
        /// Created empty by the constructor and filled by Start, so every loop below runs zero
        /// times until Start has found at least one sensor.
        /// </summary>
        IList<IBlobEmitter> Sensors;

        /// <summary>
        /// Last FilteredCenter of each live blob, keyed by its offset ID. Entries are added only
        /// while calibrated, in Sensor_BlobDown, and removed in Sensor_BlobUp.
        /// </summary>
        Dictionary<int, EVector> Positions = new Dictionary<int, EVector>();
        /// <summary>
        /// Maps the offset ID of a blob judged to duplicate another sensor's touch to the ID that
        /// contact is reported under. Example: OriginalIds[104] = 2 makes sensor 1's blob report as
        /// blob 2.
        /// </summary>
        Dictionary<int, int> OriginalIds = new Dictionary<int, int>();
        /// <summary>
        /// Reverse link from the earlier blob's ID to the ID of the later blob that duplicated it.
        /// Sensor_BlobMove uses it to average the two positions.
        /// </summary>
        Dictionary<int, int> DuplicateIds = new Dictionary<int, int>();
        /// <summary>
        /// Offset blob ID to sensor index, used so a new touch is never matched against blobs from
        /// its own sensor.
        /// </summary>
        Dictionary<int, int> BlobToSensor = new Dictionary<int, int>();
        /// <summary>
        /// Flag the three blob handlers clear while they change the dictionaries above and set
        /// again when done. A handler that finds it cleared sleeps in 2 ms steps until it is set.
        /// </summary>
        bool Mutex = true;
        /// <summary>
        /// Multiplied by the sensor calibration's ScreenWidth in Sensor_BlobDown to get the
        /// matching distance. For example, 0.02 × 1920 gives 38.4.
        /// </summary>
        double Tolerance = GlobalSettings.GetInstance().EdgeTolerance; //percentage of the screen width for offset between calibration and point down

        #region OVERRIDES


        #region PROPERTIES

        /// <summary>
        /// Reports the first non-zero LastError in sensor order. It returns 0 only when every
        /// sensor reports 0, including when there are no sensors.
        /// </summary>
        public override int LastError
        {
            get
            {
                foreach (IBlobEmitter IB in Sensors)
                {
                	if (IB.LastError != 0)
                        return IB.LastError;
                }
                return 0;
            }
        }

        /// <summary>
        /// The getter returns the first sensor's calibration, or null when there are none. The
        /// setter assigns the same calibration object to every sensor.
        /// </summary>
        public override ECalibration Calibration
        {
            get
            {
                if (Sensors.Count > 0)
                    return Sensors[0].Calibration;
                else
                    return null;
            }
            set
            {
                if (Sensors != null)
                    foreach (IBlobEmitter IB in Sensors)
                    {
                        IB.Calibration = value;
                    }
            }
        }

        public override void UpdateCroppingPoly(bool reset, bool pause)
        {
            if (Sensors.Count > 0)
                foreach (IBlobEmitter IB in Sensors)
                {
	            IB.UpdateCroppingPoly(reset, pause);
                }
        }

        /// <summary>
        /// Only the first sensor receives the demo-mode switch.
        /// </summary>
        public override void SetLaserDemoMode(bool inverted)
        {
            if(Sensors.Count > 0)
                Sensors[0].SetLaserDemoMode(inverted);
        }

        public override Priority BlobPriority
        {
            get
            {
                return _BlobPriority;
            }
            set
            {
                _BlobPriority = value;
                if (Sensors != null)
                    foreach (IBlobEmitter IB in Sensors)
                    {
                        IB.BlobPriority = value;
                    }
            }
        }

        public override Modes Mode
        {
            get
            {
                return _Mode;
            }
            set
            {
                _Mode = value;
                if (Sensors != null)
                    foreach (IBlobEmitter IB in Sensors)
                    {
                        IB.Mode = value;
                    }
            }
        }

        public override int AntiFlickerRepeat
        {
            get
            {
                return _AntiFlickerRepeat;
            }
            set
            {
                _AntiFlickerRepeat = value;
                if (Sensors != null)
                    foreach (IBlobEmitter IB in Sensors)
                    {
                        IB.AntiFlickerRepeat = value;
                    }
            }
        }

        /// <summary>
        /// The getter averages the sensors' values and truncates the result. For example, 100 and
        /// 151 sum to 251, and 251 / 2 = 125.5 becomes 125. With no sensors it returns 0 rather
        /// than dividing by zero. The setter writes the same value to each sensor.
        /// </summary>
        public override int Exposure
        {
            get
            {
                double ex = 0.0;
                foreach (IBlobEmitter IB in Sensors)
                {
                	ex += IB.Exposure;
                }
                return Sensors.Count > 0 ? (int)(ex / Sensors.Count) : 0;
            }
            set
            {
               foreach (IBlobEmitter IB in Sensors)
                {
	                IB.Exposure = value;
                }
            }
        }

        /// <summary>
        /// Averaged and truncated the same way as Exposure.
        /// </summary>
        public override int Gain
        {
            get
            {
                double ex = 0.0;
                foreach (IBlobEmitter IB in Sensors)
                {
                	ex += IB.Gain;
                }
                return Sensors.Count > 0 ? (int)(ex / Sensors.Count) : 0;
            }
            set
            {
                foreach (IBlobEmitter IB in Sensors)
                {
	                IB.Gain = value;
                }
            }
        }

        public override BoardModel Model
        {
            get
            {
                return BoardModel.J60;
            }
        }

        public override void Crop(int index, int colStart, int colEnd, int rowStart, int rowEnd)
        {
            foreach (IBlobEmitter IB in Sensors)
            {
                IB.Crop(index, colStart, colEnd, rowStart, rowEnd);
            }
        }

        /// <summary>
        /// True only when every sensor is calibrated. An empty sensor list therefore counts as
        /// calibrated.
        /// </summary>
        public override bool IsCalibrated
        {
            get
            {
                foreach (IBlobEmitter IB in Sensors)
                {
                    if (!IB.IsCalibrated)
                        return false;
                }
                return true;
            }
            set
            {
                foreach (IBlobEmitter IB in Sensors)
                {
                    IB.IsCalibrated = value;
                }
            }
        }

        /// <summary>
        /// True only if all sensors are connected. With no sensors this is vacuously true.
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                foreach (IBlobEmitter IB in Sensors)
                {
                    if (!IB.IsConnected)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public override bool IsRunning
        {
            get
            {
                foreach (IBlobEmitter IB in Sensors)
                {
                    if (!IB.IsRunning)
                        return false;
                }
                return true;
            }
        }

        public override bool IsEnabled
        {
            get
            {
                foreach (IBlobEmitter IB in Sensors)
                {
                    if (!IB.IsEnabled)
                        return false;
                }
                return true;
            }
            set
            {
                foreach (IBlobEmitter IB in Sensors)
                {
                    IB.IsEnabled = value;
                }
            }
        }

        public override bool IsDebug
        {
            get
            {
                foreach (IBlobEmitter IB in Sensors)
                {
                    if (!IB.IsDebug)
                        return false;
                }
                return true;
            }
            set
            {
                foreach (IBlobEmitter IB in Sensors)
                {
                    IB.IsDebug = value;
                }
            }
        }

        /// <summary>
        /// Each sensor is updated before the base value, and the getter reads only the base value.
        /// </summary>
        public override LaserCurtainMode LCMode
        {
            get
            {
                return base.LCMode;
            }
            set
            {
                foreach (IBlobEmitter IB in Sensors)
                {
                    IB.LCMode = value;
                }
                base.LCMode = value;
            }
        }

        public override bool IsWhiteboard
        {
            get
            {
                return base.IsWhiteboard;
            }
            set
            {
                foreach (IBlobEmitter IB in Sensors)
                {
                    IB.IsWhiteboard = value;
                }
                base.IsWhiteboard = value;
            }
        }

        public override LaserCurtainMode LCAutoSenseMode
        {
            get
            {
                return base.LCAutoSenseMode;
            }
            set
            {
                foreach (IBlobEmitter IB in Sensors)
                {
                    IB.LCAutoSenseMode = value;
                }
                base.LCAutoSenseMode = value;
            }
        }

        /// <summary>
        /// Width and Height come from the first sensor alone, on the assumption that all sensors
        /// share one frame size.
        /// </summary>
        public override int Width
        {
            get
            {
                if (Sensors.Count > 0)
                    return Sensors[0].Width;
                else
                    return 0;
            }
        }

        public override int Height
        {
            get
            {
                if (Sensors.Count > 0)
                    return Sensors[0].Height;
                else
                    return 0;
            }
        }
        #endregion

        #endregion //OVERRIDES

        #region CONSTRUCTOR

        /// <summary>
        /// The list starts empty, so every property stays usable before Start but has no effect on
        /// any sensor.
        /// </summary>
        public MultiSensorFacade()
        {
            Sensors = new List<IBlobEmitter>();
        }

        #endregion //CONSTRUCTOR

        #region METHODS

        #region OVERRIDES


        public override void Unshift()
        {
            for (int i = 0; i < Sensors.Count; i++)
            {
                Sensors[i].Unshift();
            }
        }

        /// <summary>
        /// Does nothing when VideoSource reports no sensors. If sensors already exist they are
        /// restarted with their list index. Otherwise one ActivePenFacade is created per reported
        /// sensor, wired to this object's handlers, started and added to the list. When IsEBEnabled
        /// is false, only index 0 is started or created.
        /// </summary>
        public override void Start()
        {
            // Turns on the per-sensor ID offset and duplicate merging in the blob handlers.
            IsSwapBlobIds = true;
            
            if (VideoSource.SensorNum > 0)
            {
                if (Sensors.Count > 0)
                {
                    Console.WriteLine(" MultiSensorFacade Start. Sensors are already enumerated so just start them ");
                    for (int i = 0; i < (GlobalSettings.GetInstance().IsEBEnabled ? Sensors.Count : 1); i++)
                        Sensors[i].Start(i);
                }
                else
                {
                    for (int i = 0; i < Sensors.Count; i++)
                    {
                        IBlobEmitter IB = Sensors[i];
                        IB.BlobDown -= new BlobEventHandler(Sensor_BlobDown);
                        IB.BlobMove -= new BlobEventHandler(Sensor_BlobMove);
                        IB.BlobUp -= new BlobEventHandler(Sensor_BlobUp);
                        IB.RawBlobs -= new BlobEventHandler(Sensor_RawBlobs);
                        IB.Stopped -= new EventHandler(sensor_Stopped);
                        IB.ModeChanged -= new EventHandler(sensor_ModeChanged);
                        IB.ProcessingTime -= new ProcessingEventHandler(sensor_ProcessingTime);
                        IB.RawData -= sensor_RawData;
                    }
                    Sensors.Clear();

                    // For example, with IsEBEnabled and SensorNum = 2, sensors 0 and 1 are
                    // created. Without IsEBEnabled, only sensor 0 is created.
                    for (int i = 0; i < (GlobalSettings.GetInstance().IsEBEnabled ? VideoSource.SensorNum : 1); i++)
                    {
                        ActivePenFacade IB = new ActivePenFacade();
                        IB.BlobDown += new BlobEventHandler(Sensor_BlobDown);
                        IB.BlobMove += new BlobEventHandler(Sensor_BlobMove);
                        IB.BlobUp += new BlobEventHandler(Sensor_BlobUp);
                        IB.RawBlobs += new BlobEventHandler(Sensor_RawBlobs);
                        IB.Stopped += new EventHandler(sensor_Stopped);
                        IB.ModeChanged += new EventHandler(sensor_ModeChanged);
                        IB.ProcessingTime += new ProcessingEventHandler(sensor_ProcessingTime);
                        IB.RawData += sensor_RawData;
                        // Each sensor is started with its loop index as argument. The blob
                        // handlers later use SensorID as an index into Sensors.
                        IB.Start(i);
                        Sensors.Add(IB);
                    }
                }
            }
        }

        protected void sensor_ProcessingTime(object sender, ProcessingDetails args)
        {
     	      OnProcessingTime(args);
        }

        protected unsafe void sensor_RawData(object sender, RawDataEventArgs args)
        {
            OnRawData(args.Data, args.CamIndex);
        }

        public override void ShowUndistortionDebug()
        {
            foreach (IBlobEmitter IB in Sensors)
            {
                IB.ShowUndistortionDebug();
            }
        }

        private void sensor_ModeChanged(object sender, EventArgs e)
        {
            // The sender must be a boxed int carrying the mode; any other object makes the cast
            // throw InvalidCastException.
            OnInputModeChanged((int)sender);
        }

        private void sensor_Stopped(object sender, EventArgs e)
        {
            OnStopped();
        }

        /// <summary>
        /// Stamps the sending sensor's SensorID on the event and on every blob in it. Raw blobs
        /// keep their unshifted IDs and skip duplicate merging.
        /// </summary>
        private void Sensor_RawBlobs(object sender, BlobEventArgs args)
        {
            args.SensorID = (sender as IBlobEmitter).SensorID;
            for (int i = 0; i < args.BlobList.Count; i++)
                args.BlobList[i].SensorID = (sender as IBlobEmitter).SensorID;
            OnRawBlobs(args);
        }

        /// <summary>
        /// Ends a contact. While calibrated, it removes the blob's stored position and its
        /// duplicate link. If the blob was a duplicate, it is renamed back to the original ID. The
        /// up event is raised only when no other duplicate still maps to that ID, so a merged
        /// contact ends once for all its blobs. The up is raised whether or not the blob lies
        /// inside the calibration.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Sensor_BlobUp(object sender, BlobEventArgs args)
        {
            IBlobEmitter s = (sender as IBlobEmitter);
            args.Blob.SensorID = s.SensorID;

            if (IsSwapBlobIds)
            {
                // Offsets the ID by 100 per sensor, so sensor 1's blob 4 becomes 104. The same
                // offset must be applied here as in Down and Move for the dictionary keys to line
                // up.
                args.Blob.ID = args.Blob.ID + (s.SensorID * 100);
                BlobToSensor.Remove(args.Blob.ID);

                if (IsCalibrated)
                {
                    while (!Mutex)
                    {
                        Thread.Sleep(2);
                    }
                    Mutex = false;
                    if (Positions.ContainsKey(args.Blob.ID)) Positions.Remove(args.Blob.ID);
                    if (DuplicateIds.ContainsKey(args.Blob.ID)) DuplicateIds.Remove(args.Blob.ID);
                    if (OriginalIds.ContainsKey(args.Blob.ID))
                    {
                        int o = OriginalIds[args.Blob.ID];
                        OriginalIds.Remove(args.Blob.ID);
                        args.Blob.ID = o;
                    }
                    // Example: OriginalIds held {104→2}. When 104 lifts, the entry is removed and
                    // the blob becomes 2, so the up is raised. When blob 2 lifts first while 104
                    // remains, the up is held back because 104 still maps to 2.
                    if (!OriginalIds.ContainsValue(args.Blob.ID))
                    {
                        if (IsWithinCalibration(args.Blob))
                        {
                            OnBlobUp(args);
                        }
                        else
                        {
                            OnBlobUp(args);
                        }
                    }
                    Mutex = true;
                }
                else
                {
                    OnBlobUp(args);
                }
                
            }
            else
            {
                OnBlobUp(args);
            }
            
            
        }

        /// <summary>
        /// Updates a live contact. While calibrated, it refreshes the stored position first. Moves
        /// outside the sensor's calibration area are dropped entirely.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Sensor_BlobMove(object sender, BlobEventArgs args)
        {
            IBlobEmitter s = (sender as IBlobEmitter);
            args.Blob.SensorID = s.SensorID;
            if (IsSwapBlobIds)
            {
                args.Blob.ID = args.Blob.ID + (s.SensorID * 100);

                if (IsCalibrated)
                {
                    while (!Mutex)
                    {
                        Thread.Sleep(2);
                    }
                    Mutex = false;

                    if (Positions.ContainsKey(args.Blob.ID)) Positions[args.Blob.ID] = args.Blob.FilteredCenter;
                    if (IsWithinCalibration(args.Blob))
                    {
                        // Runs when a touch from another sensor was matched to this blob. The
                        // reported point is replaced by a quadratic Bezier at t = 0.5 between the
                        // two positions. Because b is their midpoint, the result reduces to the
                        // plain midpoint. For example, a.X = 100 and c.X = 200 give b.X = 150, and
                        // 0.25·100 + 0.5·150 + 0.25·200 = 150.
                        if (DuplicateIds.ContainsKey(args.Blob.ID) && Positions.ContainsKey(DuplicateIds[args.Blob.ID]))
                        {
                            EVector a = Positions[DuplicateIds[args.Blob.ID]];
                            EVector c = args.Blob.FilteredCenter;
                            EVector b = new EVector((a.X + c.X) / 2, (a.Y + c.Y) / 2);
                            double t = 0.5;

                            args.Blob.FilteredCenterX = Math.Pow(1 - t, 2) * a.X + 2 * (1 - t) * t * b.X + Math.Pow(t, 2) * c.X;
                            args.Blob.FilteredCenterY = Math.Pow(1 - t, 2) * a.Y + 2 * (1 - t) * t * b.Y + Math.Pow(t, 2) * c.Y;
                        }

                        // A duplicate's moves go out under the original contact's ID, so consumers
                        // see one contact.
                        if (OriginalIds.ContainsKey(args.Blob.ID)) args.Blob.ID = OriginalIds[args.Blob.ID];
                        OnBlobMove(args);
                    }

                    Mutex = true;
                }
                else
                {
                    OnBlobMove(args);
                }
            }
            else
            {
                OnBlobMove(args);
            }
            
        }

        
        /// <summary>
        /// Starts a contact. While calibrated, it compares the new blob with every stored position
        /// belonging to a different sensor. The first one within Tolerance × ScreenWidth marks the
        /// new blob as a duplicate, and no down event is raised for it. A new blob that matches
        /// nothing raises a down only if it is inside its sensor's calibration.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Sensor_BlobDown(object sender, BlobEventArgs args)
        {
            IBlobEmitter s = (sender as IBlobEmitter);
            args.Blob.SensorID = s.SensorID;
            if (IsSwapBlobIds)
            {
                args.Blob.ID = args.Blob.ID + (s.SensorID * 100);
                // The sensor link is recorded even when uncalibrated, so Sensor_BlobUp can always
                // remove it.
                if (!BlobToSensor.ContainsKey(args.Blob.ID)) BlobToSensor.Add(args.Blob.ID, args.Blob.SensorID);

                if (IsCalibrated)
                {
                    while (!Mutex)
                    {
                        Thread.Sleep(2);
                    }
                    Mutex = false;

                    foreach (int k in Positions.Keys)
                    {
                        // Skips blobs from the same sensor, so two fingers seen by one camera are
                        // never merged. Keys with no sensor entry are still compared.
                        if (BlobToSensor.ContainsKey(k) && BlobToSensor[k] == BlobToSensor[args.Blob.ID]) continue;
                        EVector p = Positions[k];
                        // Example: sensor 0's ID 2 sits at (500,300) and sensor 1's new ID 104
                        // arrives at (510,302). The distance is about 10.2. With a limit of 38.4
                        // this gives OriginalIds[104] = 2 and DuplicateIds[2] = 104.
                        if ((p - args.Blob.FilteredCenter).Length <= Tolerance * s.Calibration.ScreenWidth)
                        {
                            int e = k;
                            // If the matched blob is itself a duplicate, its original ID is used
                            // instead. A third sensor's blob then joins the same contact rather
                            // than forming a chain.
                            if (OriginalIds.ContainsKey(k)) e = OriginalIds[k];
                            if (!OriginalIds.ContainsKey(args.Blob.ID))
                            {
                                OriginalIds.Add(args.Blob.ID, e);
                            }
                            if (!DuplicateIds.ContainsKey(k))
                            {
                                DuplicateIds.Add(k, args.Blob.ID);
                            }
                            // The search stops at the first match in dictionary enumeration order,
                            // so a blob is linked to at most one earlier blob.
                            break;
                        }
                    }


                    // The position is stored even for duplicates, because Sensor_BlobMove reads it
                    // when averaging and Sensor_BlobUp removes it.
                    if (!Positions.ContainsKey(args.Blob.ID)) Positions.Add(args.Blob.ID, args.Blob.FilteredCenter);
                    if (!OriginalIds.ContainsKey(args.Blob.ID))
                    {
                        if (IsWithinCalibration(args.Blob))
                        {
                            OnBlobDown(args);
                        }
                    }
                    else
                    {
                        //kill events for duplicates
                    }
                    Mutex = true;
                }
                else
                {
                    OnBlobDown(args);
                }
            }
            else
            {
                OnBlobDown(args);
            }
            
        }

        public override void UpdateExtraUndistortionParams()
        {
            foreach (IBlobEmitter IB in Sensors)
            {
                IB.UpdateExtraUndistortionParams();
            }
        }

        public override void UpdateEngineParams(bool pause)
        {
            foreach (IBlobEmitter IB in Sensors)
            {
                IB.UpdateEngineParams(pause);
            }
        }

        /// <summary>
        /// The index is not range-checked, so sensorIdx must be a valid position in Sensors or the
        /// list indexer throws.
        /// </summary>
        public override void UpdateEngineParams(bool pause, int sensorIdx)
        {
            Sensors[sensorIdx].UpdateEngineParams(pause);
        }

        
        #endregion

        #region PRIVATE METHODS

        
        /// <summary>
        /// Returns true whenever the blob is null, its SensorID has no sensor, or that sensor has
        /// no calibration. In those cases the handlers do not filter on position. Otherwise it asks
        /// the calibration whether the filtered center lies inside, passing a margin of 5.0.
        /// </summary>
        bool IsWithinCalibration(Blob b)
        {
            if (b != null && b.SensorID < Sensors.Count)
            {
                IBlobEmitter s = Sensors[b.SensorID];
                if (s.Calibration != null)
                    return s.Calibration.IsPointInside(b.FilteredCenter, 5.0);
            }
            return true;
        }

        #endregion //PRIVATE METHODS


        #region Stop, Calibration, SetSettings

        public override void Stop()
        {
            foreach (IBlobEmitter IB in Sensors)
            {
                IB.Stop();
            }
        }


        public override void SetSettings(ESensorSettings settings)
        {
            foreach (IBlobEmitter IB in Sensors)
            {
                IB.SetSettings(settings);
            }
        }


        /// <summary>
        /// Indexes at or beyond Count are ignored. idx must not be negative, since only the upper
        /// bound is checked.
        /// </summary>
        public override void SetCalibration(int idx, ECalibration calib)
        {
            if (Sensors.Count > idx)
                Sensors[idx].Calibration = calib;
        }

        /// <summary>
        /// Returns null for an index past the last sensor instead of throwing.
        /// </summary>
        public override ECalibration GetCalibration(int idx)
        {
            if (Sensors.Count > idx)
                return Sensors[idx].Calibration;
            else
                return null;
        }

        /// <summary>
        /// Loads sensor by sensor and stops at the first failure. Earlier sensors keep their newly
        /// loaded calibration, and later ones are not attempted.
        /// </summary>
        public override bool LoadCalibration(int sw, int sh, IResolutionChangeNotifier notifier)
        {
            foreach (IBlobEmitter IB in Sensors)
            {
                if (!IB.LoadCalibration(sw, sh, notifier))
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Like LoadCalibration, it returns false at the first sensor that fails, and the remaining
        /// sensors are not saved.
        /// </summary>
        public override bool SaveCalibration(int sw, int sh)
        {
            foreach (IBlobEmitter IB in Sensors)
            {
                if (!IB.SaveCalibration(sw, sh))
                    return false;
            }
            return true;
        }
        public override void DeleteCalibration()
        {
            foreach (IBlobEmitter IB in Sensors)
            {
                IB.DeleteCalibration();
            }
        }

        /// <summary>
        /// Checks both bounds and returns false for any index outside the list, so nothing is saved
        /// in that case.
        /// </summary>
        public override bool SaveCalibration(int idx, int sw, int sh)
        {
            Console.WriteLine("Saving calibration #" + idx + " from " + Sensors.Count);
            if (Sensors.Count > idx && idx >= 0)
                return (Sensors[idx].SaveCalibration(sw, sh));
            else
                return false;
        }

        #endregion Stop, Calibration, SetSettings


        public override void SwitchFilter(bool b)
        {
            foreach (IBlobEmitter IB in Sensors)
            {
                IB.SwitchFilter(b);
            }
        }

        /// <summary>
        /// Every sensor receives the same click coordinates.
        /// </summary>
        public override void EmulateClick(int x, int y)
        {
            foreach (IBlobEmitter IB in Sensors)
            {
                IB.EmulateClick(x, y);
            }
        }

        public override void ResetBackgroundTable()
        {
            Console.WriteLine("In Multi ResetBackgroundTable()");
            foreach (IBlobEmitter IB in Sensors)
            {
                IB.ResetBackgroundTable();
            }
        }

        public override void SetLaser(bool state)
        {
            foreach (IBlobEmitter IB in Sensors)
            {
                IB.SetLaser(state);
            }
        }

        #endregion //METHODS
    }
}
