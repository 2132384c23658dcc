/*
 * Holds one grid calibration: the grid counts H and V, margin and shift ratios, the screen size,
 * the measured source points and the destination points computed from them. The constructor seeds
 * counts and margins from GlobalSettings, allocates the finger and pen shift vectors, and computes
 * destination points through CalibrationPointsHelper.CalcVertices. Save writes a
 * one-value-per-line .calib text file under ExternalConfigBasePath, and Load reads it back through
 * ListLoader, rebuilds the source points and recomputes the destinations. When a resolution
 * notifier is given, each resolution change updates the screen size, recomputes the destinations
 * and raises DestinationPointsLoaded; Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVAREN.Tools.Maths;
using System.IO;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using log4net;

namespace TELVAREN.EyeRIS.Facade.Facades
{
    /// <summary>
    /// Class that represents calibration of OptiBarSystem
    /// </summary>
    public class ECalibration
    {
        #region fields

        protected static readonly ILog log = LogManager.GetLogger(typeof(ECalibration));

        /// <summary>
        /// Backing list for SourcePoints; Load assigns it directly, so loading from file does not
        /// raise SourcePointsChanged.
        /// </summary>
        private IList<EVector> _SourcePoints;

        /// <summary>
        /// Shifts loaded from external properties file. One point per sensor.
        /// </summary>
        public IList<EVector> FingerTouchShift;
        /// <summary>
        /// Shifts loaded from external properties file. One point per sensor.
        /// </summary>
        public IList<EVector> PenShift;

        /// <summary>
        /// Replaced as a whole by each LoadDestinationPoints call, so any list reference taken
        /// earlier goes stale after a recompute.
        /// </summary>
        public IList<EVector> DestinationPoints;
        /// <summary>
        /// Created empty by the constructor; Save and Load neither write nor read it.
        /// </summary>
        public IList<EVector> OptiBarSourcePoints;

        /// <summary>
        /// The constructor leaves both angular lists null.
        /// </summary>
        public IList<EVector> AngularPoints1;
        public IList<EVector> AngularPoints2;

        public string Name;
        /// <summary>
        /// H and V are the grid counts handed to CalcVertices; Load restores them by truncating the
        /// stored double with an int cast.
        /// </summary>
        public int H;
        public int V;

        /// <summary>
        /// Margins are fractions of the screen size, turned into pixels before CalcVertices, e.g.
        /// 0.05 of a 1920 width gives 96.
        /// </summary>
        public double MarginXRightRatio;
        public double MarginXLeftRatio;
        public double MarginYRatio;

        /// <summary>
        /// Fractions of the screen size that offset both the destination grid and the rectangle
        /// tested by IsPointInside.
        /// </summary>
        public double ShiftXRatio;
        public double ShiftYRatio;

        /// <summary>
        /// After a resolution change this holds the reported width divided by SensorNum, not the
        /// full width.
        /// </summary>
        public double ScreenWidth;
        public double ScreenHeight;

        public bool IsUndistorted;

        public bool IsManual;

        /// <summary>
        /// Backing delegates for the custom event accessors below; both are invoked with null event
        /// arguments.
        /// </summary>
        private EventHandler DestinationPointsLoadedEventHandler;
        private EventHandler SourcePointsChangedHandler;

        /// <summary>
        /// Kept only so Dispose can detach the resolution handler.
        /// </summary>
        private IResolutionChangeNotifier ResoNotifier;
        #endregion


        /// <summary>
        /// This property represents the coordinates of calibration
        /// </summary>
        public IList<EVector> SourcePoints
        {
            get
            {
                return _SourcePoints;
            }
            // Raised on every assignment, but not when items inside the current list are changed.
            set
            {
                _SourcePoints = value;
                if (SourcePointsChangedHandler != null)
                    SourcePointsChangedHandler(this, null);
            }
        }

        /// <summary>
        /// Indicates that there has been an update of the list of calibration coordinates
        /// </summary>
        public event EventHandler DestinationPointsLoaded
        {
            // Raised only by LoadDestinationPoints(false), which the resolution handler uses; the
            // constructor and Load recompute silently.
            add { DestinationPointsLoadedEventHandler += value; }
            remove { DestinationPointsLoadedEventHandler -= value; }
        }

        public event EventHandler SourcePointsChanged
        {
            add { SourcePointsChangedHandler += value; }
            remove { SourcePointsChangedHandler -= value; }
        }

        #region properties

        public List<double> FingerXShift
        {
            // Returns a fresh copy of the X components, so editing the returned list leaves
            // FingerTouchShift unchanged.
            get
            {
                List<double> ret = new List<double>();
                for (int i = 0; i < FingerTouchShift.Count; i++)
                {
                    ret.Add(FingerTouchShift[i].X);
                }
                return ret;
            }
            set
            {
                // Writes position by position: extra values are ignored and missing ones leave the
                // remaining shifts as they were, e.g. 5 values update only the first 5 of 9
                // points.
                for (int i = 0; i < value.Count && i < FingerTouchShift.Count; i++)
                {
                    FingerTouchShift[i].X = value[i];
                }
            }
        }

        public List<double> FingerYShift
        {
            // Same copy-out and write-in pattern as FingerXShift, for the Y components.
            get
            {
                List<double> ret = new List<double>();
                for (int i = 0; i < FingerTouchShift.Count; i++)
                {
                    ret.Add(FingerTouchShift[i].Y);
                }
                return ret;
            }
            set
            {
                for (int i = 0; i < value.Count && i < FingerTouchShift.Count; i++)
                {
                    FingerTouchShift[i].Y = value[i];
                }
            }
        }

        public List<double> PenXShift
        {
            // Same pattern as FingerXShift, applied to the X components of PenShift.
            get
            {
                List<double> ret = new List<double>();
                for (int i = 0; i < PenShift.Count; i++)
                {
                    ret.Add(PenShift[i].X);
                }
                return ret;
            }
            set
            {
                for (int i = 0; i < value.Count && i < PenShift.Count; i++)
                {
                    PenShift[i].X = value[i];
                }
            }
        }

        public List<double> PenYShift
        {
            // Same pattern as FingerXShift, applied to the Y components of PenShift.
            get
            {
                List<double> ret = new List<double>();
                for (int i = 0; i < PenShift.Count; i++)
                {
                    ret.Add(PenShift[i].Y);
                }
                return ret;
            }
            set
            {
                for (int i = 0; i < value.Count && i < PenShift.Count; i++)
                {
                    PenShift[i].Y = value[i];
                }
            }
        }

        #endregion

        /// <summary>
        /// Uses an empty name and a 0 by 0 screen, so every destination point is computed for zero
        /// size.
        /// </summary>
        public ECalibration()
            : this("", 0, 0, null)
        {
        }

        public ECalibration(int screenWidth, int screenHeight)
            : this("", screenWidth, screenHeight, null)
        {
        }

        public ECalibration(int screenWidth, int screenHeight, IResolutionChangeNotifier resoNotifier)
            : this("", screenWidth, screenHeight, resoNotifier)
        {
        }

        /// <summary>
        /// Order matters: the lists and settings are set before the first LoadDestinationPoints,
        /// and the resolution handler is attached last so it cannot run on a half-built object.
        /// </summary>
        public ECalibration(string name, int screenWidth, int screenHeight, IResolutionChangeNotifier resoNotifier)
        {
            GlobalSettings s = GlobalSettings.GetInstance();

            SourcePoints = new List<EVector>();
            OptiBarSourcePoints = new List<EVector>();
            FingerTouchShift = new List<EVector>();
            // The finger shift count is fixed at 9, while the pen shift count comes from
            // PenShiftNumPts.
            for (int i = 0; i < 9; i++)
            {
                FingerTouchShift.Add(new EVector());
            }
            PenShift = new List<EVector>();
            for (int i = 0; i < GlobalSettings.GetInstance().PenShiftNumPts; i++)
            {
                PenShift.Add(new EVector());
            }
            Console.WriteLine("Penshift points count: " + PenShift.Count);
            if (resoNotifier != null)
                ResoNotifier = resoNotifier;

            Name = name;
            H = s.H;
            V = s.V;
            MarginXRightRatio = s.MarginXRatio;
            MarginYRatio = s.MarginYRatio;
            ScreenWidth = screenWidth;
            ScreenHeight = screenHeight;
            // Silent, since nobody can be subscribed yet; the screen width here is used as passed,
            // without the SensorNum division the resolution handler applies.
            LoadDestinationPoints();
            if (resoNotifier != null)
                resoNotifier.ResolutionChanged += new ResolutionChangedHandler(resoNotifier_ResolutionChanged);
        }

        void resoNotifier_ResolutionChanged(object source, ResolutionChangedEventArgs args)
        {
            Console.WriteLine("Resolution changed");
            // Casting before dividing keeps the fraction, e.g. 1921 wide over 2 sensors gives
            // 960.5 rather than 960.
            ScreenWidth = (double)args.ScreenWidth / GlobalSettings.GetInstance().SensorNum;
            ScreenHeight = args.ScreenHeight;
            // Not silent, so DestinationPointsLoaded subscribers learn that the grid moved.
            LoadDestinationPoints(false);
        }

        public void LoadDestinationPoints()
        {
            LoadDestinationPoints(true);
        }

        public void LoadDestinationPoints(bool silent)
        {
            log.Info("Loading the destination calibration points: "
                + "H = " + H + " V = " + V
                + " ScreenWidth = " + ScreenWidth + " ScreenHeight = " + ScreenHeight);
            // Every ratio is multiplied by the matching screen dimension first, e.g. a
            // MarginYRatio of 0.1 on a 1080 height passes 108.
            DestinationPoints = CalibrationPointsHelper.CalcVertices(H, V, MarginXLeftRatio * ScreenWidth,
                MarginXRightRatio * ScreenWidth, MarginYRatio * ScreenHeight, ShiftXRatio * ScreenWidth,
                    ShiftYRatio * ScreenHeight, ScreenWidth, ScreenHeight);
            if (!silent && DestinationPointsLoadedEventHandler != null)
                DestinationPointsLoadedEventHandler(this, null);
        }

        /// <summary>
        /// Returns false after logging at debug level if creating or writing the file throws;
        /// otherwise true.
        /// </summary>
        public bool Save()
        {
            string saveName = "";
            try
            {
                // The suffix is appended as is, whereas Load strips an existing ".calib" from Name
                // first.
                saveName = GlobalSettings.ExternalConfigBasePath + "/" + Name + ".calib";
                // FileMode.Create overwrites an existing file of the same name.
                using (StreamWriter sw = new StreamWriter(new FileStream(saveName, FileMode.Create)))
                {
                    sw.WriteLine(H);
                    sw.WriteLine(V);
                    sw.WriteLine(MarginXRightRatio);
                    sw.WriteLine(MarginXLeftRatio);
                    sw.WriteLine(MarginYRatio);
                    sw.WriteLine(ShiftXRatio);
                    sw.WriteLine(ShiftYRatio);
                    // Two constant values fill slots 7 and 8 so the layout matches Load, which
                    // skips them; ScreenWidth and ScreenHeight are not stored.
                    sw.WriteLine(640);
                    sw.WriteLine(480);
                    // Each point takes two lines, X then Y, beginning at slot 9.
                    foreach (EVector v in SourcePoints)
                    {
                        sw.WriteLine(v.X);
                        sw.WriteLine(v.Y);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Debug("Failed saving the calibration");
                log.Debug("Path: " + saveName);
                log.Debug(ex.Message);
                log.Debug(ex.StackTrace);
                return false;
            }
            return true;
        }

        public bool Load()
        {
            // Accepts Name with or without the .calib suffix.
            string loadName = GlobalSettings.ExternalConfigBasePath + "/" + Name.Replace(".calib", "") + ".calib";

            // A missing file returns false and leaves every field unchanged.
            if (!File.Exists(loadName))
            {
                return false;
            }
            else
            {
                IList<Double> l = ListLoader.Load(loadName);
                // One vector is filled across two iterations and replaced once its Y is stored.
                EVector newPoint = new EVector();
                List<EVector> newList = new List<EVector>();
                for (int i = 0; i < l.Count; i++)
                {
                    switch (i)
                    {
                        case 0:
                            H = (int)l[i];
                            break;
                        case 1:
                            V = (int)l[i];
                            break;
                        case 2:
                            MarginXRightRatio = l[i];
                            break;
                        case 3:
                            MarginXLeftRatio = l[i];
                            break;
                        case 4:
                            MarginYRatio = l[i];
                            break;
                        case 5:
                            ShiftXRatio = l[i];
                            break;
                        case 6:
                            ShiftYRatio = l[i];
                            break;
                        case 7:
                            break;
                        case 8:
                            break;
                        // From slot 9 on, odd slots hold X and even slots hold Y: slots 9 and 10
                        // form the first point, 11 and 12 the second.
                        default:
                            //if no special case applies then
                            //read the source points list
                            if (i % 2 != 0)
                            {
                                newPoint.X = l[i];
                            }
                            else
                            {
                                newPoint.Y = l[i];
                                // A point is only added once its Y arrives, so a trailing X
                                // without a Y is dropped.
                                newList.Add(newPoint);
                                newPoint = new EVector();
                            }
                            break;
                    }
                }
                _SourcePoints = newList;
            }
            // Destination points are recomputed silently from the loaded counts, margins and
            // shifts.
            LoadDestinationPoints();
            return true;
        }

        #region Underscan related functions

        /// <summary>
        /// Returns true if the current virtual screen resolution is larger than the 
        /// point passed as an argument. Is used to test whether the point is inside the virtual screen.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public bool IsPointInside(EVector point)
        {
            return IsPointInside(point, 0);
        }

        /// <summary>
        /// Returns true if the current virtual screen resolution is larger than the 
        /// point passed as an argument. Is used to test whether the point is inside the virtual screen.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="overlap"></param>
        /// <returns></returns>
        public bool IsPointInside(EVector point, double overlap)
        {
            // The rectangle starts at the shift offset, spans one screen and grows by overlap on
            // each side with inclusive edges, e.g. ShiftXRatio 0.5, width 1920, overlap 10 gives
            // 950 to 2890.
            double xLeft = ShiftXRatio * ScreenWidth - overlap;
            double yTop = ShiftYRatio * ScreenHeight - overlap;
            double xRight = xLeft + ScreenWidth + 2 * overlap;
            double yBottom = yTop + ScreenHeight + 2 * overlap;
            if (point.X >= xLeft && point.X <= xRight && point.Y >= yTop && point.Y <= yBottom)
                return true;
            else
                return false;
        }

        #endregion

        /// <summary>
        /// A new delegate instance still removes the earlier one, because delegates compare equal
        /// by target and method.
        /// </summary>
        public void Dispose()
        {
            if (ResoNotifier != null)
                ResoNotifier.ResolutionChanged -= new ResolutionChangedHandler(resoNotifier_ResolutionChanged);
        }

        public override string ToString()
        {
            // Leaves out Name and all point lists.
            return "H: " + H + " V: " + V + " ScreenWidth: " + ScreenWidth + " ScreenHeight: " + ScreenHeight
                + " MarginXRightRatio: " + MarginXRightRatio + " MarginXLeftRatio: " + MarginXLeftRatio +
                " MarginYRatio: " + MarginYRatio + " ShiftXRatio: " + ShiftXRatio + " ShiftYRatio: " + ShiftYRatio;
        }

    }
}
