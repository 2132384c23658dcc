/*
 * Holds the program's tunable values in one shared instance and fills it from three plain-text
 * files the first time GetInstance is called. GetInstance builds the instance, whose constructor
 * creates the per-machine config folder. Load then reads the user config, falling back to
 * defaultconfig in the working directory. Next it reads lensconfig, which picks the lens folder,
 * and finally internalconfig from that folder. Every file is positional: a line's meaning is its
 * zero-based index, and text up to its first colon is dropped. Properties with setters rewrite the
 * user config file on each assignment, while plain public fields change only in memory, and later
 * files can override earlier ones.
 */
using System;
using System.IO;
using System.Collections.Generic;
using TELVAREN.VideoDev;
using System.Runtime.InteropServices;
using TELVAREN.Tools.Maths;
using System.Globalization;
using System.Diagnostics;
using TELVAREN.EyeRIS.Facade.Facades;
using System.Security.Principal;
using log4net;
using TELVAREN.VideoDev.Enums;
using TELVAREN.VideoDev.Helper;

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    /// <summary>
    /// This class contain all values that uses the code and should be easily readable and writable by
    /// someone.
    /// It is a singleton.
    /// </summary>
    public class GlobalSettings
    {
        /// <summary>
        /// Current OS
        /// </summary>
        private OS CurrentOS = OSHelper.GetCurrentOS();
        
        /// <summary>
        /// Log4net instance
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(typeof(GlobalSettings));
        
        /// <summary>
        /// Global settings instance.
        /// </summary>
        private static GlobalSettings _Instance;

        /// <summary>
        /// Model of Eyeris
        /// </summary>
        public DeviceModel EyeRISModel;

        /// <summary>
        /// Get/Set the auto start
        /// </summary>
        private bool _IsAutoStart = true;
        /// <summary>
        /// Assigning this property persists the whole user config at once. Load writes the backing
        /// field directly, so reading a file never triggers a save.
        /// </summary>
        public bool IsAutoStart
        {
            get { return this._IsAutoStart; }
            set { this._IsAutoStart = value; Save(); }
        }

        /// <summary>
        /// Current Hid mode (touch or mouse).
        /// </summary>
        private HidMode _CurrentHidMode = HidMode.Touch;
        /// <summary>
        /// Save stores this mode as its integer value. Load turns any number other than the Mouse
        /// value, including 0 from an unparseable line, into Touch.
        /// </summary>
        public HidMode CurrentHidMode
        {
            get 
            {
                return this._CurrentHidMode;
            }
            set
            {
                this._CurrentHidMode = value;
                Save();
            }
        }
        /// <summary>
        /// The internal config entry for this tolerance sets it and the stylus value to the same
        /// number and the finger value to that number plus 2. For example, 6 gives 6, 6 and 8,
        /// which matches these defaults.
        /// </summary>
        public double RightClickMoveTolerance = 6; // tolerance in pixels to decide is the finger moved or is "almost" still?
        public double RightClickMoveToleranceStylus = 6;
        public double RightClickMoveToleranceFinger = 8;
        public int RightClickIgnoreMoveMax = 12; //max number of pixels that can be ignored/corrected if more than that it consider the object has moved (used to decide is is "almost" still)
        public int RightClickTriggerDelay = 600; //ms
        /// <summary>
        /// Undistortion center and coefficients come from the internal config and keep these
        /// defaults when their entries are missing or not numeric. The center defaults equal half
        /// of the default 640×480 window.
        /// </summary>
        public double ExtraUndistCenterX = 320;
        public double ExtraUndistCenterY = 240;
        public double ExtraUndistK0 = 0;
        public double ExtraUndistK1 = 0;
        public double MinFingerThresh = 20;
        public double PenTrackingThreshold = 240; //maximum with gain = 200 exp = 100
        public double FingerTrackingThreshold = 110; //maximum with gain = 200 exp = 100
        public int UndistortionIterations = 5;
        public double ExtraSmoothingVal = 0.5;
        public double FocalLengthFactor = 1.1;
        public int UndistortionIterationsMC = 1;
        /// <summary>
        /// The E3 window and binning values come from lensconfig entries. Both binnings are forced
        /// to at least 1 after loading, so a 0 or negative entry becomes 1.
        /// </summary>
        public int E3WindowX = 56;
        public int E3WindowY = 0;
        public int E3WindowWidth = 640;
        public int E3WindowHeight = 480;
        public int E3RowBinning = 1;
        public int E3ColBinning =1;
        /// <summary>
        /// The E2 window values come from lensconfig and are only replaced when their entry parses
        /// as a number.
        /// </summary>
        public int E2WindowX = 0;
        public int E2WindowY = 0;
        public int E2WindowWidth = 640;
        public int E2WindowHeight = 480;

        /// <summary>
        /// Both auto-window flags are read with bool.TryParse, which yields false for any text
        /// other than true or false in any letter case. A malformed entry therefore clears them
        /// instead of keeping the default.
        /// </summary>
        public bool IsE3AutoWindow = false;
        public bool IsE2AutoWindow = false;
        public bool PermanentStrongFilter = false;
        public int StrongFilterBrightnessThresh = 40;
        public bool UseBgs = false;
        public bool UseCbgs = true;
        public bool IsAlignProgress = false;
        /// <summary>
        /// These blob shape limits are the last entries of the internal config. Each is replaced
        /// only by a numeric entry, so a shorter file keeps the defaults shown here.
        /// </summary>
        public double MinAreaPerimeterRatio = 0.6;
        public double MaxWidthHeightRatio = 2;
        public double MinWidthForSizeCheck = 5;
        public double MinHeightForSizeCheck = 5;
        public double MinAreaForAreaCheck = 10;
        public double MinPerimeterForAreaCheck = 10;
        public int MaxRegionalBoxesPassed = 30; // in both directions of the image
        public int MinAmountOfSecondaryNegativeRegions = 12; // in both directions of the image
        public double MaxHeightWidthRatio = 2.2; // final blob feature - acceptance.

        public double AutoCorrectionSteps = 0.1;

        public bool EnableGestures = true;
        public int IgnoreFrameCount = 0;
        public bool PenAutoCorrection = false;

        public bool RightClickDelay = false;

        /// <summary>
        /// -1 marks that the sensor count has not been fetched yet.
        /// </summary>
        private int _SensorNum = -1;
        public int SensorNum
        {
            // The getter asks VideoSource for the value on first read and caches it. If the source
            // itself reports -1, it is asked again on the next read.
            get {
                if (this._SensorNum == -1)
                    this._SensorNum = VideoSource.SensorNum;
                return this._SensorNum; 
            }
        }

        /// <summary>
        /// PenAreaTh, PenExp, LaserExp, MaxBrightness and MaxROIThreshold are overwritten by their
        /// internal config entries. Each is truncated toward zero by the int cast, so 39999.9
        /// becomes 39999.
        /// </summary>
        public int PenAreaTh = 23; //using 1/3 for now.
     
        public int PenExp = 40000;
        public int LaserExp = 200000;

        /// <summary>
        /// Exposure to use when in whiteboard mode with laser
        /// </summary>
        public int WhiteboardLaserExp = 30;

        public int MaxBrightness = 180; //Variable from where i get max brightness.
        public int MaxROIThreshold = 250;
        
        /// <summary>
        /// Set from the internal config when numeric. Otherwise this default of 40 stays.
        /// </summary>
        public double MaxNeighboorDistance = 40;

        /// <summary>
        /// Y shift lookup template.
        /// </summary>
        public List<double> FingerYShift = new List<double>();

        /// <summary>
        /// X shift lookup template.
        /// </summary>
        public List<double> FingerXShift = new List<double>();

        /// <summary>
        /// These sizes are filled by ConvertMatrix together with the finger shift lists. Cols
        /// receives the number of semicolon-separated groups and Rows the number of entries in the
        /// last group.
        /// </summary>
        public int FingerYShiftCols = 0;
        public int FingerYShiftRows = 0;
        public int FingerXShiftCols = 0;
        public int FingerXShiftRows = 0;

        /// <summary>
        /// Load never reads this count, so it stays 9 whatever the pen shift lists contain.
        /// </summary>
        public int PenShiftNumPts = 9; //Only using 3 by 3 in the runtime lookup.
        /// <summary>
        /// Y shift lookup template.
        /// </summary>
        public List<double> PenYShift = new List<double>();

        /// <summary>
        /// X shift lookup template.
        /// </summary>
        public List<double> PenXShift = new List<double>();

        /// <summary>
        /// Filled together with PenYShift and PenXShift, with the same group and entry counting as
        /// the finger shift sizes.
        /// </summary>
        public int PenYShiftCols = 0;
        public int PenYShiftRows = 0;
        public int PenXShiftCols = 0;
        public int PenXShiftRows = 0;

        public int BgDecrementFrames = 20;

        /// <summary>
        /// The four cropping factors are read from consecutive internal config entries, top, right,
        /// bottom and left in that order.
        /// </summary>
        public double CroppingPolyFactorTop = 1;
        public double CroppingPolyFactorRight = 1;
        public double CroppingPolyFactorBottom = 1;
        public double CroppingPolyFactorLeft = 1;
        
        public bool ExtraSmoothing = false;
        public double BottomSmoothingRatio = 0.85;
        public double BottomSmoothingVal = 0.4;
        
        /// <summary>
        /// UsePermanentMTInput, the physical alignment shifts and thresholds, and
        /// ParallaxSkipFactor all come from the internal config. ParallaxSkipFactor is also cut at
        /// its first colon like every other line.
        /// </summary>
        public bool UsePermanentMTInput = true;
        public double PhysicalAlignmentDotShiftX = 0;
        public double PhysicalAlignmentDotShiftY = 0;
        public int LaserAlignPhysicalThreshold = 95;
        public int LaserAlignAutoCorrectionThreshold = 99;
        public bool IsMeasureProcessing = false;
        public double ParallaxSkipFactor = 1;
        /// <summary>
        /// Cleared and refilled by the ConvertMatrix overload that discards the group and entry
        /// counts. It holds the values in file order.
        /// </summary>
        public List<double> ParallaxSkipFactors = new List<double>();
        public bool UseIntensityInPhysicalAlign = false;

        /// <summary>
        /// The mode entry of the internal config only ever sets these two flags to true, except
        /// that StylusOnly clears IsLC. A Reload therefore keeps a true set by an earlier load.
        /// </summary>
        public bool IsLC = false;
        public bool IsWhiteLabel = false;

        public bool AutoStartVisible = true; //Capability to control the Autostart visibility.
        public bool CpuModeVisible = true; //Capability to control the CpuMode visibility.
        /// <summary>
        /// Load writes the lensconfig laser value into LaserVersion further down, not into this
        /// field, so this one keeps T1 unless assigned elsewhere.
        /// </summary>
        public LaserVersion LaserVerson = LaserVersion.T1;
        /// <summary>
        /// Replaced by the mode entry of the internal config whenever that entry is numeric, even
        /// if the number matches none of the handled modes.
        /// </summary>
        public EyeRISMode EMode = EyeRISMode.StylusOnly;
        public int AntiFlickerRepeat = 0;
        public int AntiFlickerRepeatCalibration = 2;
        public int AntiFlickerRepeatFingerTouch = 2;
        public int DoubleClickDelay = 800; //Delay between maximum and minimum ammount of ms between double clicks. 800ms is sweet spot.

        /// <summary>
        /// Both paths are taken verbatim from internal config entries, after backslashes become
        /// forward slashes on Unix or an unknown OS. Relative paths resolve against the process
        /// working directory.
        /// </summary>
        public string IntrinsicFilepath = "intrinsic.xml";
        public string DistortionFilepath = "distortion.xml";
        public double DoubleClickTolerance = 25; //pixels of tolerance between double clicks.

        /// <summary>
        /// Load sets the backing field without saving. Without a user config Input starts as
        /// Finger, and a StylusOnly internal config forces Stylus after the user value was read.
        /// </summary>
        public EInputType Input
        {
            get { return this._Input; }
            set
            {
                this._Input = value;
                Save();
            }
        }
        private EInputType _Input = EInputType.Stylus;
        public double FingerMaxArea = 1200;
        public bool HideOptibar = false;
        public bool IsEBEnabled = false;

        public bool DemoAcMode = false;
        public bool DemoLaserAlignMode = false;
        public bool CanUpdate = false;
        
        public bool MultipleLasers = false; //Disregard multiple lasers params, useful only for Echo Launch.
        public double EdgeTolerance = 0.0375;
        public double EdgeCroppingBlending = 0.05;

        public double BoxSize = 3;
        public int ScanResolution = 200;
        public double AvgThresholdFactor = 1.5;

        public int WindowWidth = 700;
        public int WindowHeight = 290;

        public int NFramesBgUpdate = 200;
        public int NFramesBgInterUpdate = 100;
        public double BgStrength = 1.2;
        public int BgRefreshInterval = 300;
        public int PositiveUpdateBgDelta = 20;
        public int NegativeUpdateBgDelta = -40;
        public int SecondaryNegativeBgDelta = -5;
        
        public double BlobReflectionDegrees = 20.0;
        public double BlobReflectionDistance = 25; //In pixels, distance from the origin of the check to the pixels of the image. 
        public bool AdvancedReflectionCheck = false;
        
        public double TopCornersThresholdFactor = 0.3;

        /// <summary>
        /// Load may switch this to EnableCpuIdle when no user config exists. See the
        /// processor-count check in Load.
        /// </summary>
        private CpuMode _CpuState = CpuMode.KeepACpuAwake;
        public CpuMode CpuState
        {
            get { return this._CpuState; }
            set
            {
                this._CpuState = value;
                Save();
            }
        }

        /// <summary>
        /// Only this switch comes from the internal config. The six correction values below come
        /// from the user config, and their defaults of 1 and 0 equal what ResetOffsetCorrection
        /// restores.
        /// </summary>
        public bool AllowOffsetCorrection = false;
        private double _OffSetCorrXShiftRatioLeft = 1;
        public double OffSetCorrXShiftRatioLeft
        {
            get { return this._OffSetCorrXShiftRatioLeft; }
            set
            {
                this._OffSetCorrXShiftRatioLeft = value;
                Save();
            }
        }

        private double _OffSetCorrXShiftRatioRight = 1;
        public double OffSetCorrXShiftRatioRight
        {
            get { return this._OffSetCorrXShiftRatioRight; }
            set
            {
                this._OffSetCorrXShiftRatioRight = value;
                Save();
            }
        }

        private double _OffSetCorrCenterX = 0;
        public double OffSetCorrCenterX
        {
            get { return this._OffSetCorrCenterX; }
            set
            {
                this._OffSetCorrCenterX = value;
                Save();
            }
        }

        private double _OffSetCorrCenterY = 0;
        public double OffSetCorrCenterY
        {
            get { return this._OffSetCorrCenterY; }
            set
            {
                this._OffSetCorrCenterY = value;
                Save();
            }
        }

        private double _OffSetCorrYShiftRatioTop = 1;
        public double OffSetCorrYShiftRatioTop
        {
            get { return this._OffSetCorrYShiftRatioTop; }
            set
            {
                this._OffSetCorrYShiftRatioTop = value;
                Save();
            }
        }

        private double _OffSetCorrYShiftRatioBottom = 1;
        public double OffSetCorrYShiftRatioBottom
        {
            get { return this._OffSetCorrYShiftRatioBottom; }
            set
            {
                this._OffSetCorrYShiftRatioBottom = value;
                Save();
            }
        }

        /// <summary>
        /// Fisheye flag, focal center and focal lengths are read from the internal config. The four
        /// focal values default to 0 when their entries are missing.
        /// </summary>
        public bool IsFisheye = false;
        public double FocalCenterX;
        public double FocalCenterY;
        public double FocalLengthX;
        public double FocalLengthY;
        public string YmlUndistortionFile = "fisheye.yml";

        /// <summary>
        /// These versions, and the image size below, are not read by Load and keep their initial
        /// values here.
        /// </summary>
        public double PrimaryVersion = 3;
        public double SecondaryVersion = 6.7;
        public bool IsCameraInverted = false;

        public int ImageWidth = 0;
        public int ImageHeight = 0;
        /// <summary>
        /// H and V are the first two internal config entries and MarginXRatio and MarginYRatio the
        /// next two. All four are replaced only by numeric entries.
        /// </summary>
        public int H = 5;
        public int V = 5;
        public double MarginXRatio = 0.0375;
        public double MarginYRatio = 0.05;
        /// <summary>
        /// Replaced by the first lensconfig entry and then prefixed with "Lens/" and the model
        /// name. Without lensconfig it keeps its current value.
        /// </summary>
        public string InternalConfigBasePath = "Lens/B022_110d";
        /// <summary>
        /// Appended to the base path only for the E3 model and only when non-empty.
        /// </summary>
        public string InternalConfigSubFolder = "";
        public LaserVersion LaserVersion;
        public double ExtraFingerZoom = 1;
        public SensorSettingsProfile LastSensorProfile = SensorSettingsProfile.Medium;

        /// <summary>
        /// Both dictionaries stay null until the internal config supplies their entries. Readers
        /// must expect null when the file is short.
        /// </summary>
        public Dictionary<string, double> PhysicalAlignmentDotShift;
        public Dictionary<string, double> PhysicalAlignmentLaserCloseness;

        /// <summary>
        /// Both are set from lensconfig only when the entry is numeric, by casting its integer part
        /// to the enum.
        /// </summary>
        public LaserBrand LaserAlign;
        public Brand Splash;
        private InterfaceSelector _ExtraInterface = InterfaceSelector.NoInterface;
        /// <summary>
        /// Load accepts only NoInterface and HDBaseT and maps any other stored number to
        /// NoInterface.
        /// </summary>
        public InterfaceSelector ExtraInterface
        {
            get { return this._ExtraInterface; }
            set
            {
                this._ExtraInterface = value;
                Save();
            }
        }

        /// <summary>
        /// EDID and H264 facades time after wake before require connecting again.
        /// </summary>
        public int ReconnectDelayAfterSleepWithHDBaseT = 40000;

        /// <summary>
        /// CONSTRUCTOR
        /// Private to force the use of singleton pattern.
        /// </summary>
        private GlobalSettings()
        {
            // Creating the folder up front lets the first Save open its file in it.
            if (!Directory.Exists(GlobalSettings.ExternalConfigBasePath))
                Directory.CreateDirectory(GlobalSettings.ExternalConfigBasePath);
        }

        /// <summary>
        /// Falls back to the personal folder when the common documents folder is reported as an
        /// empty string. It is a mutable static, so changing it before the first GetInstance moves
        /// where the user config is read and saved.
        /// </summary>
        public static string ExternalConfigBasePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments).Length == 0 ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/EyeRIS" : Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "/EyeRIS";
        /// <summary>
        /// lensconfig and defaultconfig are opened by bare name, so they are looked up in the
        /// process working directory. Only the user config lives under ExternalConfigBasePath.
        /// </summary>
        public static readonly string LensConfigName = "lensconfig";
        public static readonly string ExternalDefaultConfigName = "defaultconfig";
        public static readonly string ExternalConfigName = "config";
        public static readonly string InternalConfigName = "internalconfig";

        /// <summary>
        /// Load reads this static to pick the lens folder, so it must be set before the first
        /// GetInstance or Reload for the E2 and E3 path rules to take effect.
        /// </summary>
        public static EDeviceModel Model = EDeviceModel.All;

        public static readonly string LinuxSleepFilePath = "sleep_flag.txt";

        /// <summary>
        /// Get the global settings instance
        /// </summary>
        /// <returns></returns>
        public static GlobalSettings GetInstance()
        {
            // The instance is built only on the first call. Later calls return the same object
            // without reading any file.
            if (_Instance == null)
            {
                _Instance = new GlobalSettings();
                // Load returns false when the user config file is absent. The default config is
                // then tried, which means lensconfig and internalconfig are processed twice.
                if (!_Instance.Load(GlobalSettings.ExternalConfigBasePath + "/" + GlobalSettings.ExternalConfigName)) //config
                    _Instance.Load(GlobalSettings.ExternalDefaultConfigName); //defaultconfig
            }
            return _Instance;
        }

        public void Reload()
        {
            // Repeats the load sequence of GetInstance on the shared instance. Fields whose
            // entries are missing in the files keep their current in-memory values.
            if (!_Instance.Load(GlobalSettings.ExternalConfigBasePath + "/" + GlobalSettings.ExternalConfigName))
                _Instance.Load(GlobalSettings.ExternalDefaultConfigName);
        }

        /// <summary>
        /// Load the configuration from the file "config"
        /// </summary>
        private bool Load(string externalConfigName)
        {
            // i is the zero-based index of the line being read in each file and is reset before
            // each file. isExternalHid records whether the user config file existed.
            int i = 0;
            bool isExternalHid = true;

            // Entries of the user config follow the order written by Save, so its line index
            // selects the field.
            if (File.Exists(externalConfigName)) //config
            {
                using (StreamReader reader = new StreamReader(new FileStream(externalConfigName, FileMode.Open, FileAccess.Read)))
                {
                    string line = "";
                    while ((line = reader.ReadLine()) != null)
                    {
                        double val;
                        // Strips everything up to the first colon from the line, so "Hid Mode: 1"
                        // leaves line "1" and val 1. Text that is not a number gives val 0.
                        bool number = ConvertToDouble(line, out line, out val);
                        // Turns Windows path separators into forward slashes so paths in the files
                        // work on Unix.
                        if (CurrentOS == OS.Unix || CurrentOS == OS.Unknown)
                            line = line.Replace('\\','/');
                        switch (i)
                        {
                            case 0:
                                // bool.TryParse sets the field to false when the text is not true
                                // or false, so a damaged first line turns auto start off.
                                bool.TryParse(line, out this._IsAutoStart);
                                break;
                            case 1:
                                // The Save format writes the mode as an integer. A non-numeric
                                // line gives val 0, which is then cast to HidMode.
                                HidMode mode = (HidMode)val;
                                if (mode == HidMode.Mouse)
                                    this._CurrentHidMode = HidMode.Mouse;
                                else
                                    this._CurrentHidMode = HidMode.Touch;

                                break;
                            case 2:
                                // Save writes the enum name, which Enum.TryParse reads back. An
                                // unknown name leaves the current input unchanged.
                                EInputType newInput = EInputType.Stylus;
                                if (Enum.TryParse<EInputType>(line, out newInput))
                                {
                                    this._Input = newInput;
                                    log.Debug("Loaded following input mode from the settings: " + newInput);
                                }
                                break;
                            case 3:
                                this._OffSetCorrXShiftRatioLeft = val;
                                break;
                            case 4:
                                this._OffSetCorrXShiftRatioRight = val;
                                break;
                            case 5:
                                this._OffSetCorrCenterX = val;
                                break;
                            case 6:
                                this._OffSetCorrCenterY = val;
                                break;
                            case 7:
                                this._OffSetCorrYShiftRatioTop = val;
                                break;
                            case 8:
                                this._OffSetCorrYShiftRatioBottom = val;                                
                                break;
                            case 9:
                                // The double is first truncated to int so that, for example, 1.0
                                // maps to the enum member with value 1.
                                switch ((InterfaceSelector)((int)val))
                                {
                                    case InterfaceSelector.NoInterface:
                                        this._ExtraInterface = InterfaceSelector.NoInterface;                                        
                                        break;
                                    case InterfaceSelector.HDBaseT:
                                        this._ExtraInterface = InterfaceSelector.HDBaseT;                                        
                                        break;
                                    default:
                                        this._ExtraInterface = InterfaceSelector.NoInterface;
                                        break;
                                }
                                Console.WriteLine("Interface: " + this._ExtraInterface);
                                break;
                            case 10:
                                // Any value other than EnableCpuIdle, including 0 from a
                                // non-numeric line, keeps the CPU awake.
                                CpuMode mode_cpu = (CpuMode)val;
                                if (mode_cpu == CpuMode.EnableCpuIdle)
                                    this._CpuState = CpuMode.EnableCpuIdle;
                                else
                                    this._CpuState = CpuMode.KeepACpuAwake; //default.
                                break;
                            default: break;
                        }

                        // Every line read advances the index, including blank or unparseable ones.
                        // Removing a line from a file therefore shifts all later entries onto the
                        // wrong fields.
                        i++;
                    }                                       
                }
            }
            else
            {
                //without a config the input starts as Finger
                this._Input = EInputType.Finger;
                // With no user config, isExternalHid becomes false. This feeds the CPU rule below
                // and the return value that makes GetInstance try defaultconfig.
                isExternalHid = false;
            }

            // lensconfig supplies the lens folder name, branding, update flag and sensor window
            // settings, read by position like the other files.
            if (File.Exists(GlobalSettings.LensConfigName))
            {
                i = 0;
                using (StreamReader reader = new StreamReader(new FileStream(GlobalSettings.LensConfigName, FileMode.Open, FileAccess.Read)))
                {
                    string line = "";
                    while ((line = reader.ReadLine()) != null)
                    {
                        double val;
                        bool number = ConvertToDouble(line, out line, out val);
                        switch (i)
                        {
                            case 0:
                                this.InternalConfigBasePath = line;
                                // For the E2 model the folder name from the file is replaced by a
                                // fixed folder name.
                                if(Model == EDeviceModel.E2)
                                {
                                    this.InternalConfigBasePath = "B022_110d";
                                }
                                break;
                            case 1:
                                if (number)
                                    this.LaserAlign = (LaserBrand)((int)val);
                                break;
                            case 2:
                                if (number)
                                    this.Splash = (Brand)((int)val); //Set the branding.
                                break;
                            case 3:
                                this.InternalConfigSubFolder = line;
                                break;
                            case 4:
                                bool.TryParse(line, out this.CanUpdate);
                                break;
                            case 5:
                                if (number)
                                    this.E3WindowX = (int)val;
                                break;
                            case 6:
                                if (number)
                                    this.E3WindowY = (int)val;
                                break;
                            case 7:
                                if (number)
                                    this.E3WindowWidth = (int)val;
                                break;
                            case 8:
                                if (number)
                                    this.E3WindowHeight = (int)val;
                                break;
                            case 9:
                                if (number)
                                    this.E3RowBinning = (int)val;
                                // Applied even when the entry was not numeric. Then the existing
                                // value is kept, and it is already at least 1.
                                if (this.E3RowBinning < 1) // catch crazy values
                                    this.E3RowBinning = 1;
                                break;
                            case 10:
                                if (number)
                                    this.E3ColBinning = (int)val;
                                if (this.E3ColBinning < 1) // catch crazy values
                                    this.E3ColBinning = 1;
                                break;
                            case 11: 
                                bool.TryParse(line, out this.IsE3AutoWindow);
                                break;
                            case 12:
                                if (number)
                                    this.E2WindowX = (int)val;
                                break;
                            case 13:
                                if (number)
                                    this.E2WindowY = (int)val;
                                break;
                            case 14:
                                if (number)
                                    this.E2WindowWidth = (int)val;
                                break;
                            case 15:
                                if (number)
                                    this.E2WindowHeight = (int)val;
                                break;
                            case 16:
                                bool.TryParse(line, out this.IsE2AutoWindow);
                                break;
                            case 17:
                                if (number)
                                    this.LaserVersion = (LaserVersion)((int)val);
                                break;
                            default:
                                break;
                        }

                        i++;
                    }

                    Console.WriteLine("config basepath: " + this.InternalConfigBasePath);
                    Console.WriteLine("LaserAlign: " + this.LaserAlign);
                    Console.WriteLine("Splash: " + this.Splash);
                    Console.WriteLine("Model: " + Model);
                }
            }

            // CPU idle is enabled only when there was no user config and either fewer than 4
            // processors are present or the splash brand is the Brand value tested here. For
            // example, no config on a 2-core machine gives EnableCpuIdle, while any loaded user
            // config keeps its stored state.
            if (!(isExternalHid || (Environment.ProcessorCount >= 4 && this.Splash != Brand.NEC)))
            {
                this._CpuState = CpuMode.EnableCpuIdle;                       
            }
   
            // For example, with Model E3, folder "B022_110d" and subfolder "X", the base path
            // becomes "Lens/E3/B022_110d/X". With Model E2 it becomes "Lens/E2/B022_110d".
            if (File.Exists(GlobalSettings.LensConfigName)) //without a lens config the path stays as it was
            {
                this.InternalConfigBasePath = "Lens/" + Model + "/" + InternalConfigBasePath; //Now this one has all the internal config path set up.

                // The subfolder is appended for E3 only, so other models ignore the subfolder
                // entry.
                if (this.InternalConfigSubFolder != "" && Model == EDeviceModel.E3)
                {
                    this.InternalConfigBasePath = this.InternalConfigBasePath + "/" + this.InternalConfigSubFolder;                
                }
            }
            
            Console.WriteLine("Internal config base path from the lens config is: " + this.InternalConfigBasePath);
            //After that get the internal config base path of the selected camera, in order to load it:
            string config_path = this.InternalConfigBasePath + "/" + GlobalSettings.InternalConfigName;
            Console.WriteLine("Loading internal config from: " + config_path);
            // The internal config is read from the base path plus "/internalconfig". When it is
            // missing, every tracking parameter keeps its current value and only a message is
            // printed.
            if (File.Exists(config_path))
            {
                i = 0;
                using (StreamReader reader = new StreamReader(new FileStream(config_path, FileMode.Open, FileAccess.Read)))
                {
                    string line = "";
                    while ((line = reader.ReadLine()) != null)
                    {
                        Console.WriteLine("parsing line: " + line);
                        double val;
                        // Each line is stripped and parsed once. Numeric entries use val only when
                        // the parse succeeded, while text entries such as paths and booleans use
                        // the stripped line.
                        bool number = ConvertToDouble(line, out line, out val);
                        Console.WriteLine(" convert to double result: " + number + " for line: " + line);

                        if (CurrentOS == OS.Unix || CurrentOS == OS.Unknown)
                            line = line.Replace('\\','/');
                        switch (i)
                        {
                            case 0:
                                if (number)
                                    H = (int)val;
                                break;
                            case 1:
                                if (number)
                                    V = (int)val;
                                break;
                            case 2:
                                if (number)
                                    this.MarginXRatio = val;                                
                                break;
                            case 3:
                                if (number)
                                    this.MarginYRatio = val;
                                break;
                            case 4:
                                if (number)
                                    this.AntiFlickerRepeat = (int)val;
                                break;
                            case 5:
                                if (number)
                                    this.AntiFlickerRepeatCalibration = (int)val;
                                break;
                            case 6:
                                if (number)
                                    this.DoubleClickDelay = (int)val;
                                break;
                            case 7:
                                if (number)
                                    this.DoubleClickTolerance = val;
                                break;
                            case 8:
                                if (number)
                                    this.MaxNeighboorDistance = val;
                                break;
                            case 9:
                                if (number)
                                    this.PenAreaTh = (int)val;
                                break;
                            case 10:
                                if (number)
                                    this.PenExp = (int)val; //Adding to compensate impact from E3
                                break;
                            case 11:
                                if (number)
                                    this.LaserExp = (int)val;//Pen exposure while in Laser application.
                                break;
                            case 12:
                                if (number)
                                    this.MaxBrightness = (int)val;
                                break;
                            case 13:
                                if (number)
                                    this.MaxROIThreshold = (int)val;
                                break;
                            case 14:
                                // Lines read this way are cut at their first colon before
                                // splitting, so a matrix entry needs a leading label. Otherwise
                                // everything before its first colon is lost.
                                ConvertMatrix(this.FingerYShift, line, out this.FingerYShiftCols, out this.FingerYShiftRows);
                                break;
                            case 15:
                                ConvertMatrix(this.FingerXShift, line, out this.FingerXShiftCols, out this.FingerXShiftRows);
                                break;
                            case 16:
                                // A single entry drives three tolerances. The finger value is
                                // always 2 above the shared value.
                                if (number)
                                {
                                    this.RightClickMoveTolerance = val;
                                    this.RightClickMoveToleranceStylus = val;
                                    this.RightClickMoveToleranceFinger = this.RightClickMoveTolerance + 2;
                                }
                                break;
                            case 17:
                                if (number)
                                    this.RightClickIgnoreMoveMax = (int)val;
                                break;
                            case 18:
                                if (number)
                                    this.RightClickTriggerDelay = (int)val;
                                break;
                            case 19:
                                if (number)
                                    ExtraUndistCenterX = val;
                                break;
                            case 20:
                                if (number)
                                    ExtraUndistCenterY = val;
                                break;
                            case 21:
                                if (number)
                                    ExtraUndistK0 = val;
                                break;
                            case 22:
                                if (number)
                                    ExtraUndistK1 = val;
                                break;
                            // The mode is set as a whole number. StylusOnly also overrides the
                            // input chosen by the user config, without saving it.
                            case 23:
                                if (number)
                                {
                                    EyeRISMode eyeRISMode = (EyeRISMode)((int)val);
                                    EMode = eyeRISMode;
                                    switch (eyeRISMode)
                                    {
                                        case EyeRISMode.StylusOnly:
                                            IsLC = false;
                                            Console.WriteLine("Stylus only mode. Change input to stylus irrespective of what internal config says");
                                            this._Input = EInputType.Stylus;
                                                    
                                            break;
                                        case EyeRISMode.LC:
                                            IsLC = true;
                                            break;
                                        case EyeRISMode.WhiteLabel:
                                            IsWhiteLabel = true;
                                            break;
                                        case EyeRISMode.WhiteLabelLCEB:
                                            IsWhiteLabel = true;
                                            IsLC = true;
                                            break;
                                    }
                                }
                                break;
                            case 24:
                                // The two file paths are taken as text, so a non-empty line
                                // replaces the defaults even when it is not a valid path.
                                IntrinsicFilepath = line;
                                break;
                            case 25:
                                DistortionFilepath = line;
                                break;
                            case 26:
                                bool.TryParse(line, out this.ExtraSmoothing);
                                break;
                            case 27:
                                if (number)
                                    this.CroppingPolyFactorTop = val;
                                break;
                            case 28:
                                if (number)
                                    this.CroppingPolyFactorRight = val;
                                break;
                            case 29:
                                if (number)
                                    this.CroppingPolyFactorBottom = val;
                                break;
                            case 30:
                                if (number)
                                    this.CroppingPolyFactorLeft = val;
                                break;
                            case 31:
                                if (number)
                                    this.PenTrackingThreshold = val;
                                break;

                            case 32:
                                if (number)
                                    this.UndistortionIterations = (int)val;
                                break;

                            case 33:
                                if (number)
                                    this.ExtraSmoothingVal = val;
                                break;

                            case 34:
                                if (number)
                                    this.FocalLengthFactor = val;
                                break;

                            case 35:
                                if (number)
                                    this.BottomSmoothingRatio = val;
                                break;

                            case 36:
                                if (number)
                                    this.BottomSmoothingVal = val;
                                break;
                            case 37:
                                if (number)
                                    this.LaserAlignAutoCorrectionThreshold = (int)val;
                                break;
                            case 38:
                                bool.TryParse(line, out this.UsePermanentMTInput);
                                break;
                            case 39:
                                bool.TryParse(line, out this.UseBgs);
                                break;
                            case 40:
                                if (number)
                                    this.PhysicalAlignmentDotShiftX = val;
                                break;
                            case 41:
                                if (number)
                                    this.PhysicalAlignmentDotShiftY = val;
                                break;

                            case 42:
                                if (number)
                                    this.MinFingerThresh = val;
                                break;
                            case 43:
                                if (number)
                                    this.LaserAlignPhysicalThreshold = (int)val;
                                break;

                            case 44:
                                if (number)
                                    this.AutoCorrectionSteps = val;
                                break;
                            case 45:
                                if (number)
                                    this.ParallaxSkipFactor = val;
                                break;
                            case 46:
                                // The line reaches here already cut at its first colon by
                                // ConvertToDouble. The file line therefore needs a leading label,
                                // such as "Shift: a:1;b:2", for the first key to survive.
                                this.PhysicalAlignmentDotShift = ConvertStringDoubleDictionary(line);
                                break;
                            case 47:
                                bool.TryParse(line, out this.UseIntensityInPhysicalAlign);
                                break;
                            case 48:
                                bool.TryParse(line, out this.EnableGestures);
                                break;
                            case 49:
                                // Uses the overload that drops the group and entry counts, since
                                // only the values are kept.
                                ConvertMatrix(this.ParallaxSkipFactors, line);                               
                                break;

                            // The entry at index 50 matches no case and is skipped. It still
                            // counts toward the index of the entries that follow.
                            case 51:
                                if (number)
                                    this.IgnoreFrameCount = (int)val;
                                break;
                            case 52:
                                ConvertMatrix(this.PenYShift, line, out this.PenYShiftCols, out this.PenYShiftRows);
                                break;
                            case 53:
                                ConvertMatrix(this.PenXShift, line, out this.PenXShiftCols, out this.PenXShiftRows);
                                break;
                            case 54:
                                bool.TryParse(line, out this.UseCbgs);
                                break;
                            case 55:
                                if (number)
                                    this.FingerTrackingThreshold = val;
                                break;
                            case 56:
                                bool.TryParse(line, out this.HideOptibar);
                                break;
                            case 57:
                                bool.TryParse(line, out this.IsEBEnabled);
                                break;
                            case 58:
                                this.PhysicalAlignmentLaserCloseness = ConvertStringDoubleDictionary(line);
                                break;
                            case 59:
                                if (number)
                                    this.ExtraFingerZoom = val;
                                break;
                            case 60:
                                bool.TryParse(line, out this.MultipleLasers);
                                break;
                            case 61:
                                if (number)
                                    this.EdgeTolerance = val;
                                break;
                            case 62:
                                if (number)
                                    this.EdgeCroppingBlending = val;
                                break;
                            case 63:
                                bool.TryParse(line, out this.PenAutoCorrection);
                                break;
                            case 64:
                                bool.TryParse(line, out this.RightClickDelay);
                                break;
                            case 65:
                                bool.TryParse(line, out this.AllowOffsetCorrection);
                                break;
                            case 66:
                                bool.TryParse(line, out this.IsFisheye);
                                break;
                            case 67:
                                if (number)
                                    this.FocalCenterX = val;
                                break;
                            case 68:
                                if (number)
                                    this.FocalCenterY = val;
                                break;
                            case 69:
                                if (number)
                                    this.FocalLengthX = val;
                                break;
                            case 70:
                                if (number)
                                    this.FocalLengthY = val;
                                break;
                            case 71:
                                if (number)
                                    this.WindowWidth = (int)val;
                                break;
                            case 72:
                                if (number)
                                    this.WindowHeight = (int)val;
                                break;
                            case 73:
                                if (number)
                                    this.NFramesBgUpdate = (int)val;
                                break;
                            case 74:
                                if (number)
                                    this.NFramesBgInterUpdate = (int)val;
                                break;
                            case 75:
                                if (number)
                                    this.BgStrength = val;
                                break;
                            case 76:
                                if (number)
                                    this.BgRefreshInterval = (int)val;
                                break;
                            case 77:
                                if (number)
                                    this.PositiveUpdateBgDelta = (int)val;
                                break;
                            case 78:
                                if (number)
                                    this.BlobReflectionDegrees = val;
                                break;
                            case 79:
                                if (number)
                                    this.BlobReflectionDistance = val;
                                break;
                            case 80:
                                bool.TryParse(line, out this.AdvancedReflectionCheck);
                                break;
                            case 81:
                                if (number)
                                    this.TopCornersThresholdFactor = val;
                                break;
                            case 82:
                                bool.TryParse(line, out this.PermanentStrongFilter);
                                break;
                            case 83:
                                if (number)
                                    this.StrongFilterBrightnessThresh = (int)val;
                                break;
                            case 84:
                                if (number)
                                    this.BoxSize = val;
                                break;
                            case 85:
                                if (number)
                                    this.ScanResolution = (int)val;
                                break;
                            case 86:
                                if (number)
                                    this.AvgThresholdFactor = val;
                                break;
                            case 87:
                                if (number)
                                    this.BgDecrementFrames = (int)val;
                                break;
                            case 88:
                                if (number)
                                    this.NegativeUpdateBgDelta = (int)val;
                                break;
                            case 89:
                                if (number)
                                    this.MinAreaPerimeterRatio = val;
                                break;
                            case 90:
                                if (number)
                                    this.MinAreaForAreaCheck = val;
                                break;
                            case 91:
                                if (number)
                                    this.MinPerimeterForAreaCheck = val;
                                break;
                            case 92:
                                if (number)
                                    this.MaxWidthHeightRatio = val;
                                break;
                            case 93:
                                if (number)
                                    this.MinWidthForSizeCheck = val;
                                break;
                            case 94:
                                if (number)
                                    this.MinHeightForSizeCheck = val;
                                break;
                            case 95:
                                if (number)
                                    this.SecondaryNegativeBgDelta = (int)val;
                                break;
                            case 96:
                                if (number)
                                    this.MaxRegionalBoxesPassed = (int)val;
                                break;
                            case 97:
                                if (number)
                                    this.MinAmountOfSecondaryNegativeRegions = (int)val;
                                break;
                            case 98:
                                if (number)
                                    this.MaxHeightWidthRatio = val;
                                break;
                            default: break;
                        }

                        i++;
                    }
                }
            }
            else
            {
                Console.WriteLine("File does not exist: " + config_path);
            }

            // True means the user config file existed. Values from lensconfig and internalconfig
            // do not affect the result.
            return isExternalHid;
        }
        /// <summary>
        /// Load points from a string and convert into a list
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        private void LoadPoints(string line, List<EVector> list)
        {
            // Points are separated by spaces and each point's two coordinates by a semicolon. For
            // example, "10;20 30.5;-4" gives (10,20) and (30.5,-4).
            double x, y;

            // Commas become dots before splitting, so a comma is read as a decimal mark and can
            // never act as a separator.
            line = line.Replace(",", ".");
            string[] points = line.Split(new char[] { ' ' });
            // The list is emptied first, so malformed input leaves it empty or holding only the
            // well-formed points.
            list.Clear();

            foreach (string point in points)
            {
                string[] split = point.Split(new char[] { ';' });
                if (split.Length == 2 && double.TryParse(split[0], NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out x) && double.TryParse(split[1], NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out y))
                {
                    list.Add(new EVector(x, y));
                }
            }
        }

        /// <summary>
        /// Writes the backing fields directly so the file is rewritten once instead of once per
        /// property setter.
        /// </summary>
        public void ResetOffsetCorrection()
        {
            this._OffSetCorrXShiftRatioLeft = 1;
            this._OffSetCorrXShiftRatioRight = 1;
            this._OffSetCorrCenterX = 0;
            this._OffSetCorrCenterY = 0;
            this._OffSetCorrYShiftRatioTop = 1;
            this._OffSetCorrYShiftRatioBottom = 1;
            this.Save();
        }

        /// <summary>
        /// Save the configuration in the file settings. 
        /// </summary>
        public void Save()
        {
            // Any failure to create the folder or write the file is only printed. The in-memory
            // values stay as assigned.
            try
            {
                if (!Directory.Exists(GlobalSettings.ExternalConfigBasePath))
                    Directory.CreateDirectory(GlobalSettings.ExternalConfigBasePath);

                // FileMode.Create truncates an existing file, so each save replaces the whole user
                // config.
                using (StreamWriter writer = new StreamWriter(new FileStream(GlobalSettings.ExternalConfigBasePath + "/" + GlobalSettings.ExternalConfigName, FileMode.Create)))
                {
                    // The order and labels of these lines must match the index switch of the user
                    // config section in Load. Load discards each label up to its colon and keeps
                    // only the value.
                    writer.WriteLine("Is AutoStart: " + this._IsAutoStart);
                    writer.WriteLine("Hid Mode: " + (int)this._CurrentHidMode);
                    writer.WriteLine("Input: " + this._Input);
                    writer.WriteLine("OffSetCorrXShiftLeft: " + this.OffSetCorrXShiftRatioLeft);
                    writer.WriteLine("OffSetCorrXShiftRight: " + this.OffSetCorrXShiftRatioRight);
                    writer.WriteLine("OffSetCorrCenterX: " + this.OffSetCorrCenterX);
                    writer.WriteLine("OffSetCorrCenterY: " + this.OffSetCorrCenterY);
                    writer.WriteLine("OffSetCorrYShiftTop: " + this.OffSetCorrYShiftRatioTop);
                    writer.WriteLine("OffSetCorrYShiftBottom: " + this.OffSetCorrYShiftRatioBottom);
                    writer.WriteLine("Interface Selector: " + (int)this._ExtraInterface);
                    writer.WriteLine("Cpu state: " + (int)this._CpuState);
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed here, so callers such as the property setters cannot
                // tell that nothing was written.
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        private bool ConvertToDouble(string line, out string newline, out double val)
        {
            // Only the text after the first colon is kept and trimmed. A line without a colon is
            // used whole and untrimmed.
            if (line.Contains(":"))
            {
                line = line.Substring(line.IndexOf(":") + 1).Trim();
            }
            // The styles allow only a sign and a decimal point. Exponents, grouping separators and
            // surrounding spaces make the parse fail and leave val at 0. A comma decimal, as a
            // comma-decimal culture writes when Save formats a double, is read back as a dot, so
            // "1,5" gives 1.5.
            bool convert = double.TryParse(line.Replace(",","."), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out val);
            newline = line;
            return convert;
        }
            
        /// <summary>
        /// Calls the full overload and ignores the counts it produces.
        /// </summary>
        private void ConvertMatrix(List<double> list, string line)
        {
            int n_rows, n_cols;
            ConvertMatrix(list, line, out n_rows, out n_cols);

        }

        private void ConvertMatrix(List<double> list, string line, out int num_cols, out int num_rows)
        {
            // Clearing first means a matrix line fully replaces the previous contents rather than
            // appending to them.
            list.Clear();
            // Semicolons separate groups, with empty groups dropped. For example, "1 2 3; 4 5 6"
            // gives two groups, so num_cols is 2, num_rows is 3 and the list holds 1 to 6 in
            // order.
            string[] lines = line.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            num_cols = lines.Length;
            num_rows = 0;

            for (int j = 0; j < lines.Length; j++)
            {
                string[] yshift_input_temp = lines[j].Trim().Split(new char[] { ' ' });
                // Overwritten for each group, so the final value is the entry count of the last
                // group only.
                num_rows = yshift_input_temp.Length;
                for (int i = 0; i < yshift_input_temp.Length; i++)
                {
                    double val = 0;
                    // A token that fails to parse, including an empty one from two adjacent
                    // spaces, is stored as 0. The list length therefore always equals the total
                    // token count.
                    double.TryParse(yshift_input_temp[i].Trim().Replace(",","."), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out val);
                    list.Add(val);
                }
            }
        }

        private Dictionary<string, double> ConvertStringDoubleDictionary(string line)
        {
            // Entries are separated by semicolons and keys from values by a colon. For example,
            // "a:1.5;b:2,5" gives a = 1.5 and b = 2.5.
            Dictionary<string, double> result = new Dictionary<string, double>();
            string[] lines = line.Split(new char[] { ';' });
            foreach (string l in lines)
            { 
                string[] split = l.Split(new char[]{':'});
                if (split.Length == 2)
                {
                    bool convert;
                    double factor;
                    // Keys are kept untrimmed, and the value must have no surrounding spaces
                    // because the allowed styles reject white space. Pairs with a failed parse or
                    // not exactly one colon are skipped.
                    convert = double.TryParse(split[1].Replace(",","."), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out factor);
                    // Dictionary.Add throws on a repeated key. Load has no handler, so a duplicate
                    // key ends loading with an exception.
                    if (convert)
                        result.Add(split[0], factor);
                }
            }
            return result;
        }
    }
}
