/*
 * Picks a sensor model from the first argument, or E3 if there is none, and routes each blob's
 * down, move and up events from a MultiSensorFacade into a HidDriver as touch input, keyed by blob
 * ID and filtered centre. The main thread blocks on a ManualResetEvent until the facade's Stopped
 * event sets it. Only then does it stop the facade and dispose the driver.
 */
using System;
using System.Threading;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.VideoDev;
using VirtualHID;

namespace EyeRISExample
{
    /// <summary>
    /// The screen: its size, and the event its caller would raise when the resolution changes.
    /// </summary>
    class Screen : IResolutionChangeNotifier
    {
        public const int Width = 1920;
        public const int Height = 1080;

        public event ResolutionChangedHandler ResolutionChanged;
    }

    /// <summary>
    /// Tracks the touches the sensors see and forwards them to the virtual HID driver.
    /// Usage: EyeRISExample.exe [E2|E3]
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // Enum.Parse is case-sensitive here, so an argument such as "e2" or an unknown name
            // throws instead of falling back to E3.
            VideoSource.Model = args.Length > 0 ? (DeviceModel)Enum.Parse(typeof(DeviceModel), args[0]) : DeviceModel.E3;
            if (VideoSource.SensorNum == 0)
            {
                Console.WriteLine("No sensor found");
                return;
            }
            var screen = new Screen();
            var hid = new HidDriver(screen, Screen.Width, Screen.Height);
            var facade = new MultiSensorFacade();
            var stopped = new ManualResetEvent(false);

            facade.BlobDown += (s, a) => hid.ForwardToHid(a.Blob.ID, a.Blob.FilteredCenterX, a.Blob.FilteredCenterY, InputType.Touch, BlobAction.Down, false);
            facade.BlobMove += (s, a) => hid.ForwardToHid(a.Blob.ID, a.Blob.FilteredCenterX, a.Blob.FilteredCenterY, InputType.Touch, BlobAction.Move, false);
            facade.BlobUp += (s, a) => hid.ForwardToHid(a.Blob.ID, a.Blob.FilteredCenterX, a.Blob.FilteredCenterY, InputType.Touch, BlobAction.Up, false);
            facade.Stopped += (s, e) => stopped.Set();

            facade.Start();
            // Calibration is loaded only after Start, against the same 1920x1080 size the HID
            // driver was built with.
            Console.WriteLine(facade.LoadCalibration(Screen.Width, Screen.Height, screen) ? "Calibrated" : "Not calibrated: screen positions are the sensor's");
            stopped.WaitOne();
            facade.Stop();
            hid.Dispose();
        }
    }
}
