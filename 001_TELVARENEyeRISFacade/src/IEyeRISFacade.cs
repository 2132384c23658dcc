using TELVAREN.Tools.Maths;
using TELVAREN.EyeRIS.Facade.Facades;

namespace TELVAREN.EyeRIS.Facade
{
    public delegate void BlobEventHandler(object sender, BlobEventArgs args);

    public delegate void CalibrationSetEventHandler(object sender, ECalibration calib);

    public enum BlobAction : int
    {
        DOWN = 0,
        MOVE = 2,
        UP = 1
    }
}
