/*
 * Declares delegates for blob and calibration-set events, and blob actions with fixed values Down
 * 0, Up 1, Move 2.
 */
using TELVAREN.Tools.Maths;
using TELVAREN.EyeRIS.Facade.Facades;

namespace TELVAREN.EyeRIS.Facade
{
    public delegate void BlobEventHandler(object sender, BlobEventArgs args);

    public delegate void CalibrationSetEventHandler(object sender, ECalibration calib);

    public enum BlobAction : int
    {
        Down = 0,
        Move = 2,
        Up = 1
    }
}
