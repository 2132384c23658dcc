namespace TELVAREN.VideoDev.Interfaces
{
    /// <summary>
    /// Device explorer interface
    /// </summary>
    interface IDeviceExplorer
    {
        /// <summary>
        /// Enumerates all available video devices (cameras, frame grabbers)
        /// </summary>
        VideoDevice[] EnumerateAllDevices();
    }
}
