namespace TELVAREN.EyeRIS.Facade.Helpers
{
    /// <summary>
    /// Stored in the user config as an integer, so Touch must stay 0 and Mouse 1.
    /// </summary>
    public enum HidMode
    {
        Touch,
        Mouse
    }

    public enum EInputType
    {
        Stylus,
        Finger
    }

    public enum CpuMode
    {
        KeepACpuAwake,
        EnableCpuIdle
    }

    public enum InterfaceSelector
    {
        NoInterface,
        HDBaseT
    }

    public enum LaserVersion
    {
        T1
    }

    /// <summary>
    /// Read from the internal config as an integer, so member order is part of the file format.
    /// </summary>
    public enum EyeRISMode
    {
        StylusOnly,
        LC,
        WhiteLabel,
        WhiteLabelLCEB
    }

    public enum SensorSettingsProfile
    {
        Medium
    }

    public enum Brand
    {
        NEC
    }

    public enum EDeviceModel
    {
        All,
        E2,
        E3
    }

    public enum BoardModel
    {
        J60
    }

    public enum LaserBrand
    {
    }

    public enum Priority
    {
        DontCare
    }

    public enum Modes
    {
        MultiTouch
    }

    public enum LaserCurtainMode
    {
    }
}
