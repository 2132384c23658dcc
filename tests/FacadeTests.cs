using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.Tools.Maths;
using TELVAREN.VideoDev;
using Xunit;

namespace Tests
{
    /// <summary>
    /// These tests share the GlobalSettings instance, so every test that changes a setting restores
    /// it in finally.
    /// </summary>
    public class FacadeTests
    {
        class Progress : IProgressIndicator
        {
            public void SetProgress(int p) { }
            public void SetTitle(string title) { }
            public void Execute(Delegate d) { }
        }

        [Fact]
        public void TracksATouchInScreenCoordinatesOnceCalibrated()
        {
            // The leading dark frames fix a dark background. This calibration maps sensor x to 1.1
            // times its value (100 -> 110, 120 -> 132) and y 100 to 107. UP repeats the last
            // position.
            var frames = Frames.Join(Frames.Dark(5), Frames.Spot(1, 100, 100), Frames.Spot(1, 110, 100), Frames.Spot(1, 120, 100), Frames.Dark(2));
            var sizes = new List<int>();

            List<string> events = Frames.Track(f =>
            {
                f.ProcessingTime += (o, d) => sizes.Add(d.Framesize);
                f.SetCalibration(0, Frames.Calibration("track", 0));
                f.IsCalibrated = true;
                new FPSGenerator(f);
            }, frames);

            Assert.Equal(new[] { "DOWN 0 110 107", "MOVE 0 121 107", "MOVE 0 132 107", "UP 0 132 107" }, events);
            // Every frame, dark ones included, reports 752 * 768 = 577536.
            Assert.Equal(Enumerable.Repeat(752 * 768, frames.Count), sizes);
        }

        [Fact]
        public void CountsTheMovesOfTheLastSecond()
        {
            Frames.Settings();
            var fps = new FPSGenerator(new MultiSensorFacade());
            // 30 pushes at least 40 ms apart put at most about 25 in any second. The wide range
            // absorbs scheduling jitter.
            for (int i = 0; i < 30; i++)
            {
                fps.Push(new EVector(i, 0));
                Thread.Sleep(40);
            }

            Assert.InRange(fps.Fps, 10, 30);
        }

        [Fact]
        public void SendsATouchSeenByTwoSensorsAtTheirOverlapOnce()
        {
            // sensor 0 sees the touch at the right edge of its half, sensor 1 a frame later at the left edge of its own
            var left = Frames.Join(Frames.Dark(5), Frames.Spot(3, 690, 300), Frames.Dark(3));
            // One extra dark frame makes the right sensor see the spot one frame after the left.
            var right = Frames.Join(Frames.Dark(6), Frames.Spot(3, 10, 300), Frames.Dark(2));

            List<string> events = Frames.TrackTwo(f =>
            {
                f.SetCalibration(0, Frames.Calibration("left", 0));
                f.SetCalibration(1, Frames.Calibration("right", 0.9375));
                f.IsCalibrated = true;
            }, left, right);

            // The right sensor's sighting joins the left's touch, so only one DOWN and one UP
            // occur, all with id 0.
            Assert.Single(events, e => e.StartsWith("DOWN"));
            Assert.Single(events, e => e.StartsWith("UP"));
            Assert.All(events, e => Assert.Contains(" 0 ", e));
        }

        [Fact]
        public void TracksTouchesSeenByTwoSensorsAtTheSameFrames()
        {
            // 74 rounds of 2 lit and 2 dark frames. Without calibration both sensors report each
            // round, so 74 * 2 = 148.
            var frames = Frames.Dark(4);
            for (int i = 0; i < 74; i++)
                frames = Frames.Join(frames, Frames.Spot(2, 300, 300), Frames.Dark(2));

            List<string> events = Frames.TrackTwo(null, frames, frames);

            Assert.Equal(148, events.Count(e => e.StartsWith("DOWN")));
            Assert.Equal(148, events.Count(e => e.StartsWith("UP")));
        }

        [Fact]
        public void KeepsBlobIdsApartPerSensor()
        {
            var frames = Frames.Join(Frames.Dark(5), Frames.Spot(2, 300, 300), Frames.Dark(1));

            List<string> events = Frames.TrackTwo(null, frames, frames);

            // The second sensor's ids start at 100. The substring keeps the action and the id.
            Assert.Equal(new[] { "DOWN 0", "DOWN 100" }, events.Where(e => e.StartsWith("DOWN")).Select(e => e.Substring(0, e.IndexOf(' ', 5))).OrderBy(e => e));
        }

        [Fact]
        public void BridgesAsManyMissingFramesAsAntiFlickerRepeat()
        {
            GlobalSettings s = Frames.Settings();
            // With AntiFlickerRepeat = 1, one dark frame between lit frames is bridged. The 4 lit
            // frames give DOWN plus 3 MOVE, the bridged frame adds no event, and the trailing dark
            // frames end it with UP.
            s.AntiFlickerRepeat = 1;
            try
            {
                var frames = Frames.Join(Frames.Dark(5), Frames.Spot(2, 300, 300), Frames.Dark(1), Frames.Spot(2, 300, 300), Frames.Dark(2));

                List<string> events = Frames.Track(null, frames);

                Assert.Equal(new[] { "DOWN", "MOVE", "MOVE", "MOVE", "UP" }, events.Select(e => e.Split(' ')[0]));
            }
            finally
            {
                s.AntiFlickerRepeat = 0;
            }
        }

        [Fact]
        public void SubtractsTheBackground()
        {
            // The spot present from the first frame becomes background, so only the later one at
            // 400, 400 is reported, uncalibrated.
            var frames = Frames.Join(Frames.Spot(3, 100, 100), Frames.Spot(2, 100, 100, 400, 400), Frames.Dark(1));

            List<string> events = Frames.Track(null, frames);

            Assert.Equal(new[] { "DOWN 0 400 400", "MOVE 0 400 400", "UP 0 400 400" }, events);
        }

        [Fact]
        public void SavesLoadsAndDeletesCalibrations()
        {
            GlobalSettings s = Frames.Settings();
            ECalibration saved = Frames.Calibration("saved", 0.5);
            saved.Save();
            var notifier = new Frames.Notifier();
            var loaded = new ECalibration("saved", 800, 600, notifier);

            Assert.True(loaded.Load());
            Assert.Equal(0.5, loaded.ShiftXRatio);
            Assert.Equal(saved.SourcePoints[7].X, loaded.SourcePoints[7].X);
            Assert.Equal(saved.SourcePoints[7].Y, loaded.SourcePoints[7].Y);
            Assert.Equal(400, loaded.DestinationPoints[0].X);

            bool reloaded = false;
            loaded.DestinationPointsLoaded += (o, e) => reloaded = true;
            notifier.Change(1600, 900);
            // The last destination point lies one ShiftXRatio strip to the right, plus one strip,
            // minus the X margin. Its y sits the Y margin above the bottom.
            double width = 1600.0 / s.SensorNum;
            Assert.True(reloaded);
            EVector last = loaded.DestinationPoints[loaded.DestinationPoints.Count - 1];
            Assert.Equal(0.5 * width + width - s.MarginXRatio * width, last.X, 6);
            Assert.Equal(900 - s.MarginYRatio * 900, last.Y, 6);

            List<string> unused = Frames.Track(f =>
            {
                f.SetCalibration(0, Frames.Calibration("0", 0));
                f.GetCalibration(0).FingerTouchShift[0].X = 5;
                // Unshift zeroes the finger touch shift.
                f.Unshift();
                Assert.Equal(0, f.GetCalibration(0).FingerTouchShift[0].X);
                Assert.True(f.SaveCalibration(800, 600));
                Assert.True(f.LoadCalibration(800, 600, notifier));
                Assert.True(f.IsCalibrated);
                Assert.Equal(700, f.GetCalibration(0).SourcePoints[4].X);
                f.DeleteCalibration();
                Assert.False(f.IsCalibrated);
                // After DeleteCalibration, loading fails, so the saved calibration is gone.
                Assert.False(f.LoadCalibration(800, 600, notifier));
            }, Frames.Dark(2));
        }

        [Fact]
        public void CalibrationTakesPointsWithinItsOverlap()
        {
            ECalibration c = Frames.Calibration("inside", 0.5);

            // The left edge of the area lies between 396 and 400, and a tolerance of 5 reaches
            // past it. The right edge lies more than 5 short of 1206.
            Assert.True(c.IsPointInside(new EVector(400, 300)));
            Assert.False(c.IsPointInside(new EVector(396, 300)));
            Assert.True(c.IsPointInside(new EVector(396, 300), 5));
            Assert.False(c.IsPointInside(new EVector(1206, 300), 5));
        }

        [Fact]
        public void DrivesEachSensorThroughTheFacade()
        {
            Frames.TrackTwo(f =>
            {
                f.Exposure = 77;
                Assert.Equal(77, f.Exposure);
                // SetSettings overrides the exposure set just above.
                f.SetSettings(new ESensorSettings { Exposure = 50, Gain = 3 });
                Assert.Equal(50, f.Exposure);
                Assert.Equal(3, f.Gain);
                Assert.True(f.IsConnected);
                Assert.True(f.IsRunning);
                Assert.Equal(752, f.Width);
                Assert.Equal(768, f.Height);
                Assert.Equal(0, f.LastError);
                f.SwitchFilter(true);
                f.SetLaser(true);
                f.SetLaserDemoMode(false);
            }, Frames.Dark(10), Frames.Dark(10));
        }

        [Fact]
        public void TunesTheEngine()
        {
            GlobalSettings s = Frames.Settings();
            var modes = new List<int>();
            s.ExtraUndistK0 = 1e-6;
            try
            {
                // (20, 20) lies outside the calibration's grid, (650, 300) outside the detection window
                var frames = Frames.Join(Frames.Dark(5), Frames.Spot(1, 20, 20, 650, 300, 300, 300), Frames.Dark(1));

                List<string> events = Frames.Track(f =>
                {
                    f.ModeChanged += (mode, e) => modes.Add((int)mode);
                    ECalibration c = Frames.Calibration("tune", 0);
                    foreach (EVector p in c.SourcePoints)
                    {
                        // Shrinks the grid towards (100, 100), e.g. 700 -> 100 + 700 * 5 / 7 =
                        // 600.
                        p.X = 100 + p.X * 5 / 7;
                        p.Y = 100 + p.Y * 5 / 7;
                    }
                    f.SetCalibration(0, c);
                    f.UpdateCroppingPoly(false, true);
                    f.Crop(0, 0, 600, 0, 768);
                    f.UpdateExtraUndistortionParams();
                    s.Input = EInputType.Stylus;
                    f.UpdateEngineParams(true);
                }, frames);

                // undistorted about (320, 240): (300, 300) moves by 1 + K0 r^2 = 1.004
                Assert.Equal(new[] { "DOWN 0 300 300", "UP 0 300 300" }, events);
                // ModeChanged fires only once, for the switch to Stylus.
                Assert.Equal(new[] { (int)EInputType.Stylus }, modes);
            }
            finally
            {
                s.Input = EInputType.Finger;
                s.ExtraUndistK0 = 0;
            }
        }

        [Fact]
        public void EmulatesAClickOnTheSensorWhosePointItIs()
        {
            List<string> events = Frames.TrackTwo(f =>
            {
                // A click before any calibration is set already reports at (300, 200) on sensor 0,
                // the same as after.
                f.EmulateClick(300, 200);
                f.SetCalibration(0, Frames.Calibration("left", 0));
                f.SetCalibration(1, Frames.Calibration("right", 1));
                f.IsCalibrated = true;
                f.EmulateClick(300, 200);
                f.EmulateClick(1100, 200);
            }, Frames.Dark(1), Frames.Dark(1));

            // 1100 falls to the second sensor, hence id 100.
            Assert.Equal(new[] { "DOWN 0 300 200", "UP 0 300 200", "DOWN 0 300 200", "UP 0 300 200", "DOWN 100 1100 200", "UP 100 1100 200" }, events);
        }

        [Fact]
        public void ReadsDefaultConfigThenConfigLensConfigAndInternalConfig()
        {
            GlobalSettings s = Frames.Settings();
            string cwd = Directory.GetCurrentDirectory();
            string dir = Frames.TempFolder();
            try
            {
                Directory.SetCurrentDirectory(dir);
                // A stale config would override defaultconfig.
                File.Delete(GlobalSettings.ExternalConfigBasePath + "/config");
                // Decimal commas are accepted ("1,25" reads as 1.25), while saved values are
                // written with a dot. lensconfig names the folder whose internalconfig is read
                // last.
                File.WriteAllLines("defaultconfig", new[] { "Is AutoStart: False", "Hid Mode: 1", "Input: Stylus", "OffSetCorrXShiftLeft: 1,25" });
                File.WriteAllLines("lensconfig", new[] { "B099" });
                Directory.CreateDirectory("Lens/All/B099");
                File.WriteAllLines("Lens/All/B099/internalconfig", new[] { "H: 7", "V: 4", "MarginXRatio: 0,05" });

                s.Reload();
                Assert.False(s.IsAutoStart);
                Assert.Equal(HidMode.Mouse, s.CurrentHidMode);
                Assert.Equal(EInputType.Stylus, s.Input);
                Assert.Equal(1.25, s.OffSetCorrXShiftRatioLeft);
                Assert.Equal("Lens/All/B099", s.InternalConfigBasePath);
                Assert.Equal(7, s.H);
                Assert.Equal(4, s.V);
                Assert.Equal(0.05, s.MarginXRatio);

                s.OffSetCorrXShiftRatioRight = 1.5;
                Assert.Contains("OffSetCorrXShiftRight: 1.5", File.ReadAllLines(GlobalSettings.ExternalConfigBasePath + "/config"));
                // With defaultconfig emptied, Input stays Stylus after the reload, so setting one
                // value saved the others to config too.
                File.WriteAllLines("defaultconfig", new string[0]);
                s.Reload();
                Assert.Equal(1.5, s.OffSetCorrXShiftRatioRight);
                Assert.Equal(EInputType.Stylus, s.Input);

                s.ResetOffsetCorrection();
                // ResetOffsetCorrection sets both sides back to 1.
                Assert.Equal(1, s.OffSetCorrXShiftRatioLeft);
                Assert.Equal(1, s.OffSetCorrXShiftRatioRight);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                s.IsAutoStart = true;
                s.CurrentHidMode = HidMode.Touch;
                s.Input = EInputType.Finger;
                s.H = 5;
                s.V = 5;
                s.MarginXRatio = 0.0375;
            }
        }

        [Fact]
        public void DetectsAHaloOnCalibratedFrames()
        {
            var results = new List<HaloResult>();
            var groups = new List<List<Halo>>();
            var frames = Frames.Join(Frames.Dark(5), Frames.Repeat(2, Frames.Frame(752, 768, 60, 400, 400)), Frames.Dark(1));
            HaloDetection halo = null;

            Frames.Track(f =>
            {
                f.SetCalibration(0, Frames.Calibration("halo", 0));
                halo = new HaloDetection(f, 0);
                halo.HaloDetected += (o, points, re, idx) =>
                {
                    lock (results)
                    {
                        results.Add(re);
                        groups.AddRange(points);
                    }
                };
            }, frames);
            // Disposed after tracking ends, so no further results arrive while asserting.
            halo.Dispose();

            // The first result comes from the dark frames.
            Assert.Equal(HaloResult.Ok, results[0]);
            // the two bright frames, and the dark one after them, which HaloDetection holds as Halo
            Assert.Equal(3, results.Count(r => r == HaloResult.Halo));
            Assert.Equal(2, groups.Count);
            Assert.All(groups, g => Assert.All(g, p => Assert.InRange(p.CenterX, 400, 475)));
        }

        [Fact]
        public void TransformMapsGridPointsOntoTheirDestinations()
        {
            var src = new List<EVector> { new EVector(0, 0), new EVector(10, 1), new EVector(20, 0), new EVector(0, 10), new EVector(11, 11), new EVector(20, 10) };
            var dst = new List<EVector> { new EVector(0, 0), new EVector(100, 0), new EVector(200, 0), new EVector(0, 100), new EVector(100, 100), new EVector(200, 100) };
            var t = new TransformTestFacade();
            t.SetTransform(src, dst, 3);

            for (int i = 0; i < src.Count; i++)
            {
                EVector p = t.Filter(src[i]);
                Assert.Equal(dst[i].X, p.X, 6);
                Assert.Equal(dst[i].Y, p.Y, 6);
            }
            Assert.InRange(t.Filter(new EVector(30, 0)).X, 290, 310);
            Assert.Equal(2, t.GetSourceGrid().Count);
            Assert.Equal(200, t.GetDestinationGrid()[1][2].X);
            Assert.Equal(25, t.GetHitAreaGrid()[4][2].X - 100, 6);
            Assert.Throws<ApplicationException>(() => t.SetTransform(src, dst.Take(5).ToList(), 3));
        }

        [Fact]
        public void AmbientLightCheckFindsASteadyLightAndPassesDarkFrames()
        {
            GlobalSettings s = Frames.Settings();
            try
            {
                bool bright = true, dark = false, restored = false;
                int frames = 0;
                Frames.Track(f =>
                {
                    f.ProcessingTime += (o, d) => Interlocked.Increment(ref frames);
                    var checker = new AmbientLightChecker(f, new Progress(), 800, 600);
                    bright = checker.Start();
                    // UseCbgs reads true as soon as Start returns.
                    restored = s.UseCbgs;
                    // Waits up to 10 s (500 * 20 ms) until the dark frames are being processed.
                    for (int i = 0; i < 500 && frames <= 200; i++)
                        Thread.Sleep(20);
                    dark = checker.Start();
                }, Frames.Join(Frames.Spot(200, 300, 300), Frames.Dark(100)));

                Assert.False(bright);
                Assert.True(restored);
                Assert.True(dark);
            }
            finally
            {
                s.UseCbgs = true;
            }
        }

        [Fact]
        public void GesturesStartTheEraserThenThePen()
        {
            string cwd = Directory.GetCurrentDirectory();
            string log = Path.Combine(Frames.TempFolder(), "tools.log");
            // The test reads the names of the launched tools from this log.
            Environment.SetEnvironmentVariable("INTELLISPACE_LOG", log);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until a folder holding stubs/SDK is found.
            while (!Directory.Exists(Path.Combine(root, "stubs", "SDK")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            try
            {
                Directory.SetCurrentDirectory(Path.Combine(root, "stubs"));
                var frames = Frames.Join(Frames.Dark(5), Frames.Repeat(2, Frames.Frame(752, 768, 40, 300, 300)), Frames.Dark(1), Frames.Spot(2, 300, 300), Frames.Dark(1));

                Frames.Track(f => new GestureProcessor(f), frames);
                // The tools start asynchronously, so this waits up to 5 s (100 * 50 ms) for two
                // lines.
                for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++)
                    Thread.Sleep(50);

                Assert.Equal(new[] { "IntelliSpace_SDK_Eraser.exe", "IntelliSpace_SDK_Pen.exe" }, File.ReadAllLines(log));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public unsafe void HelpersConvertAndHash()
        {
            // The standard MD5 test vector for "abc".
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Md5Helper.GetMd5Hash("abc"));
            Assert.Equal(new[] { 1.0, 2, 3, 4 }, TypeConverter.VectorsToOneDimArray(new List<EVector> { new EVector(1, 2), new EVector(3, 4) }));
            double[] values = { 1, 2, 3, 4, 5, 6, 7, 8 };
            fixed (double* p = values)
            {
                // 8 doubles form 4 (x, y) pairs split into 2 polygons of 2 points, so polys[1][1]
                // is (7, 8).
                List<List<EVector>> polys = PointerParseHelper.PointerVectorArrayToListList(p, 8, 2);
                Assert.Equal(2, polys.Count);
                Assert.Equal(7, polys[1][1].X);
                Assert.Equal(8, polys[1][1].Y);
            }
            var data = new UndistortionData();
            var list = Enumerable.Range(0, UndistortionData.FullSize).Select(i => (double)i).ToList();
            data.Load(list);
            Assert.Equal(list, data.ToList());
            // Each value equals its index, so [1, 2] = 5 places a row-major 3-column block at the
            // start.
            Assert.Equal(5, data.Intrinsics[1, 2]);
            // A list shorter than FullSize is rejected.
            Assert.Throws<ApplicationException>(() => data.Load(list.Take(3).ToList()));
        }

        [Fact]
        public void ListLoaderRoundTrip()
        {
            string file = Path.Combine(Frames.TempFolder(), "points");
            Assert.True(ListLoader.SavePoints(new List<EVector> { new EVector(1.5, -2), new EVector(3, 4) }, file));

            IList<EVector> points = ListLoader.LoadPoints(file);
            Assert.Equal(2, points.Count);
            Assert.Equal(-2, points[0].Y);
            Assert.Equal(3, points[1].X);

            File.WriteAllLines(file, new[] { "2,5", "True", "x", "False", "-1" });
            // "2,5" reads as 2.5 and True and False as 1 and 0. The unreadable "x" is dropped
            // rather than stored as 0.
            Assert.Equal(new List<double> { 2.5, 1, 0, -1 }, ListLoader.Load(file));
            // A missing file yields null, not an empty list.
            Assert.Null(ListLoader.Load(file + ".missing"));
        }
    }
}
