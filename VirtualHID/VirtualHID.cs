/*
 * Sends screen-space input points to a native multi-HID virtual device library as touch, stylus or
 * mouse reports. HidDriver gets a native handle when it is built and keeps the screen size and
 * pixel-to-HID ratios current through a resolution-change event. ForwardToHid corrects the offset
 * per screen side using global settings, scales the point into the HID coordinate range, and picks
 * the native call by input type and blob state. Dispose releases the handle.
 */
using TELVAREN.EyeRIS.Facade.Facades;
using System;
using System.Runtime.InteropServices;
namespace VirtualHID
{


    public enum InputType
    {
        Touch, Mouse, Stylus
    };

    public class HidDriver
    {
        [DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr createRef();

        [DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool isInstalled();

        [DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool dispose(IntPtr vmulti);

        [DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
        private static extern void forwardMouse(IntPtr vmulti, int btn, int x, int y, int wheelpos);

        [DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
        private static extern void forwardTouch(IntPtr vmulti, int status, int x, int y, int id);

        [DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
        private static extern void forwardStylus(IntPtr vmulti, int status, int x, int y);

        private int ScreenWidth;
        private int ScreenHeight;
        double XRatio;
        double YRatio;

        /// <summary>
        /// Largest HID logical coordinate. The ratios below are pixels per HID unit, so with a
        /// width of 1920, x = 480 becomes 480 * 32767 / 1920 = 8191.75, which rounds to 8192.
        /// </summary>
        double MaxSize = 32767;

        /// <summary>
        /// Status bits for stylus (digitizer) reports.
        /// </summary>
        int DIGI_TIPSWITCH_BIT = 0x01;
        int DIGI_IN_RANGE_BIT = 0x02;

        /// <summary>
        /// Status bits for multi-touch reports, combined into one byte per contact.
        /// </summary>
        byte MULTI_TIPSWITCH_BIT = 0x01;
        byte MULTI_IN_RANGE_BIT = 0x02;
        byte MULTI_CONFIDENCE_BIT = 0x04;


        public HidDriver(IResolutionChangeNotifier notifier, int screenWidth, int screenHeight)
        {
            ScreenWidth = screenWidth;
            ScreenHeight = screenHeight;
            // MaxSize is a double, so this division is floating point even though ScreenWidth is
            // an int.
            XRatio = ScreenWidth / MaxSize;
            YRatio = ScreenHeight / MaxSize;

            // Recomputes the size and both ratios together, so the bounds check and the scaling in
            // ForwardToHid always use the same resolution.
            notifier.ResolutionChanged += (object sender, ResolutionChangedEventArgs args) =>
                {
                    ScreenWidth = args.ScreenWidth;
                    ScreenHeight = args.ScreenHeight;
                    XRatio = ScreenWidth / MaxSize;
                    YRatio = ScreenHeight / MaxSize;
                };

            // A zero handle makes the constructor throw, so every built instance has a non-zero
            // Ref.
            Ref = createRef();
            if (Ref == IntPtr.Zero)
            {
                System.Console.WriteLine(Ref);
                throw new Exception("Multi HID Driver not installed!");
            }
            else
            {
                System.Console.WriteLine("Driver is installed");
            }
        }


        private IntPtr Ref;


        /// <summary>
        /// Static, so it can query the library without creating a handle.
        /// </summary>
        public static bool IsInstalled
        {
            get { return isInstalled(); }
        }
        public void Dispose()
        {
            dispose(Ref);
        }

        public void ForwardToHid(int id, double x, double y, InputType type, TELVAREN.EyeRIS.Facade.BlobAction state, bool alt)
        {
            double OffsetCorrXShift = 0;
            // A point right of centre uses the right-side ratio, and any other point uses the left
            // one. ScreenWidth / 2 is integer division.
            double XShiftRatio = (ScreenWidth / 2) - x < 0 ? TELVAREN.EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().OffSetCorrXShiftRatioRight : TELVAREN.EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().OffSetCorrXShiftRatioLeft;
            // A ratio of 0.1 or less leaves x uncorrected.
            if (XShiftRatio > 0.1)
            {
                if ((ScreenWidth / 2) - x < 0)
                {
                    // This scales the distance from the centre. With width 1920, x = 1460 and
                    // ratio 1.2, the result is 960 + 500 * 1.2 = 1560.
                    OffsetCorrXShift = (ScreenWidth / 2) + (x - (ScreenWidth / 2)) * (XShiftRatio);
                }
                else
                {
                    OffsetCorrXShift = (ScreenWidth / 2) - ((ScreenWidth / 2) - x) * (XShiftRatio);
                }
                // The corrected value is truncated to a whole pixel.
                x = (int)OffsetCorrXShift;


            }


            double OffsetCorrYShift = 0;
            // Same correction for the vertical axis. A point below centre uses the bottom ratio.
            double YShiftRatio = (ScreenHeight / 2) - y < 0 ? TELVAREN.EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().OffSetCorrYShiftRatioBottom : TELVAREN.EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().OffSetCorrYShiftRatioTop;
            if (YShiftRatio > 0.1)
            {
                if ((ScreenHeight / 2) - y < 0)
                {
                    OffsetCorrYShift = (ScreenHeight / 2) + (y - (ScreenHeight / 2)) * (YShiftRatio);
                }
                else
                {
                    OffsetCorrYShift = (ScreenHeight / 2) - ((ScreenHeight / 2) - y) * (YShiftRatio);
                }
                y = (int)OffsetCorrYShift;
            }
            try
            {
                // The point is checked after correction, so a ratio above 1 can push a point near
                // the edge off screen, and it is then dropped without a report.
                if ((x < 0) || (y < 0) || (x > ScreenWidth) || (y > ScreenHeight))
                    return;

                // Inside the bounds, the results stay within 0..MaxSize.
                int HID_X = Convert.ToUInt16(Math.Round(x / XRatio));
                int HID_Y = Convert.ToUInt16(Math.Round(y / YRatio));

                switch (type)
                {

                    case InputType.Stylus:
                        Console.WriteLine("Sending digitizer report");
                        // Down sends only in-range (hover). Move adds the tip switch. Up sends 0,
                        // which clears both.
                        switch (state)
                        {
                            case TELVAREN.EyeRIS.Facade.BlobAction.Down:
                                forwardStylus(Ref, DIGI_IN_RANGE_BIT, HID_X, HID_Y);
                                break;
                            case TELVAREN.EyeRIS.Facade.BlobAction.Move:
                                forwardStylus(Ref, DIGI_IN_RANGE_BIT | DIGI_TIPSWITCH_BIT, HID_X, HID_Y);
                                break;
                            case TELVAREN.EyeRIS.Facade.BlobAction.Up:
                                forwardStylus(Ref, 0, HID_X, HID_Y);
                                break;
                        }
                        break;

                    case InputType.Touch:
                        switch (state)
                        {
                            case TELVAREN.EyeRIS.Facade.BlobAction.Down:
                            case TELVAREN.EyeRIS.Facade.BlobAction.Move:
                                // Down and Move both send confidence, in-range and tip (0x07) for
                                // this contact id. Up sends 0 for the same id to end the contact.
                                byte TouchStatus = (byte)(MULTI_CONFIDENCE_BIT | MULTI_IN_RANGE_BIT | MULTI_TIPSWITCH_BIT);
                                forwardTouch(Ref, TouchStatus, HID_X, HID_Y, id);
                                break;
                            case TELVAREN.EyeRIS.Facade.BlobAction.Up:
                                forwardTouch(Ref, 0, HID_X, HID_Y, id);
                                break;
                        }
                        break;

                    case InputType.Mouse:
                        // Down and Move both send button value 1. Up sends 2 when alt is set and 0
                        // otherwise.
                        switch (state)
                        {
                            case TELVAREN.EyeRIS.Facade.BlobAction.Down:
                                forwardMouse(Ref, 1, HID_X, HID_Y, 0);
                                break;
                            case TELVAREN.EyeRIS.Facade.BlobAction.Move:
                                forwardMouse(Ref, 1, HID_X, HID_Y, 0);
                                break;
                            case TELVAREN.EyeRIS.Facade.BlobAction.Up:
                                forwardMouse(Ref, alt ? 2 : 0, HID_X, HID_Y, 0);
                                break;
                        }
                        break;

                }
            }
            catch (Exception e)
            {
                // Any exception from the try block is logged to the console and swallowed, so the
                // caller is never told a report failed.
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }
    }
}
