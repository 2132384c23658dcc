/*
 * Drives the virtual HID driver on a 1600 × 1200 screen and checks the text reports it writes to
 * the file named by MULTIHID_LOG. Reports sets up the log and a Notifier for resolution changes
 * and runs one scenario. It then disposes the driver, resets the offset correction and clears the
 * variable before reading the lines back. Screen positions map onto 0 to 32767 on both axes.
 */
using System;
using System.IO;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Helpers;
using VirtualHID;
using Xunit;

namespace Tests
{
    public class VirtualHidTests
    {
        static string[] Reports(Action<HidDriver, Frames.Notifier> send)
        {
            GlobalSettings s = Frames.Settings();
            string log = Path.Combine(Frames.TempFolder(), "hid.log");
            Environment.SetEnvironmentVariable("MULTIHID_LOG", log);
            var screen = new Frames.Notifier();
            // The driver scales positions against this size until the notifier reports a new one.
            var hid = new HidDriver(screen, 1600, 1200);
            try
            {
                send(hid, screen);
            }
            finally
            {
                hid.Dispose();
                // This undoes any offset ratios a scenario sets on the shared settings, so they do
                // not carry into later tests.
                s.ResetOffsetCorrection();
                Environment.SetEnvironmentVariable("MULTIHID_LOG", null);
            }
            // A scenario that sends nothing may leave no log file, and that counts as no reports.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        [Fact]
        public void ForwardsATouchScaledToHidCoordinates()
        {
            string[] reports = Reports((hid, screen) =>
            {
                // The position maps as 400 / 1600 × 32767 = 8191.75, reported as 8192, and 300 /
                // 1200 gives the same.
                hid.ForwardToHid(3, 400, 300, InputType.Touch, BlobAction.Down, false);
                hid.ForwardToHid(3, 1200, 900, InputType.Touch, BlobAction.Move, false);
                hid.ForwardToHid(3, 1200, 900, InputType.Touch, BlobAction.Up, false);
            });

            // Down and Move report status 7 and Up reports 0, each keeping the position it was
            // given.
            Assert.Equal(new[] { "touch status=7 x=8192 y=8192 id=3", "touch status=7 x=24575 y=24575 id=3", "touch status=0 x=24575 y=24575 id=3" }, reports);
            Assert.True(HidDriver.IsInstalled);
        }

        [Fact]
        public void ForwardsMouseAndStylusReports()
        {
            string[] reports = Reports((hid, screen) =>
            {
                foreach (InputType type in new[] { InputType.Mouse, InputType.Stylus })
                    foreach (BlobAction state in new[] { BlobAction.Down, BlobAction.Move, BlobAction.Up })
                        hid.ForwardToHid(0, 400, 300, type, state, true);
            });

            // For the mouse, Down and Move both report button 1 and Up reports button 2. The
            // stylus goes through statuses 2, 3 and 0.
            Assert.Equal(new[]
            {
                "mouse button=1 x=8192 y=8192 wheel=0", "mouse button=1 x=8192 y=8192 wheel=0", "mouse button=2 x=8192 y=8192 wheel=0",
                "stylus status=2 x=8192 y=8192", "stylus status=3 x=8192 y=8192", "stylus status=0 x=8192 y=8192"
            }, reports);
        }

        [Fact]
        public void RescalesOnAResolutionChange()
        {
            string[] reports = Reports((hid, screen) =>
            {
                // After the change to 800 × 600, x 400 is half the width: 0.5 × 32767 = 16383.5,
                // reported as 16384.
                screen.Change(800, 600);
                hid.ForwardToHid(0, 400, 300, InputType.Touch, BlobAction.Down, false);
            });

            Assert.Equal(new[] { "touch status=7 x=16384 y=16384 id=0" }, reports);
        }

        [Fact]
        public void CorrectsOffsetsByEachSideRatio()
        {
            string[] reports = Reports((hid, screen) =>
            {
                GlobalSettings s = GlobalSettings.GetInstance();
                s.OffSetCorrXShiftRatioLeft = 0.5;
                s.OffSetCorrXShiftRatioRight = 2;
                s.OffSetCorrYShiftRatioTop = 0.05;
                // The corrected x values then scale as 600 / 1600 × 32767 = 12287.6, reported as
                // 12288, and 1200 / 1600 gives 24575.
                hid.ForwardToHid(0, 400, 300, InputType.Touch, BlobAction.Down, false);
                hid.ForwardToHid(1, 1000, 300, InputType.Touch, BlobAction.Down, false);
            });

            // x: 800 - 400 * 0.5 = 600 and 800 + 200 * 2 = 1200; y: a ratio of 0.1 or less corrects nothing
            Assert.Equal(new[] { "touch status=7 x=12288 y=8192 id=0", "touch status=7 x=24575 y=8192 id=1" }, reports);
        }

        [Fact]
        public void SendsNothingOutsideTheHidRange()
        {
            string[] reports = Reports((hid, screen) =>
            {
                // A negative x, or a y far past the screen, falls outside the HID range, so no
                // report is written at all.
                hid.ForwardToHid(0, -10, 300, InputType.Touch, BlobAction.Down, false);
                hid.ForwardToHid(0, 400, 40000, InputType.Touch, BlobAction.Down, false);
            });

            Assert.Empty(reports);
        }
    }
}
