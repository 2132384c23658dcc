/*
 * Calibration modes with explicit values 1 to 3; none has value 0.
 */
namespace TELVAREN.EyeRIS.Facade.Helpers
{
    public enum CalibrationType
    {
        ManualCalibration = 1,
        AutoCalibration = 2,
        None = 3
    }
}
