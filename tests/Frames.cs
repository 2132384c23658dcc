/*
 * Builds the fake sensor input that the facade and video tests read. Frames are raw 8-bit buffers
 * with bright square spots, written as PGM files into one temporary folder per sensor, and those
 * folders are listed in EYERIS_SENSORS. Track points the shared settings at a temporary config
 * folder, writes the frames, runs a MultiSensorFacade until the expected sensors report Stopped,
 * and returns the blob events as text. The sensor list, settings and VideoSource.Model are
 * process-wide, so the assembly turns off parallel test runs to keep one test's setup from
 * reaching another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.Tools.Maths;
using TELVAREN.VideoDev;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Makes the sensor stand-ins' input: one folder of 8-bit PGM frames a sensor.
    /// </summary>
    public static class Frames
    {
        public static string TempFolder()
        {
            // The GUID in N format (32 hex digits, no dashes) gives every folder a unique name, so
            // sensors and tests never share files.
            string dir = Path.Combine(Path.GetTempPath(), "eyeris-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A dark frame with a bright square of the given side centred on each spot.</summary>
        public static byte[] Frame(int width, int height, int side, params int[] spots)
        {
            // The buffer starts all zero, so with no spots or a side of 0 the frame is fully dark.
            byte[] f = new byte[width * height];
            // Spots are read as x, y pairs, and a trailing odd value is ignored. Squares are not
            // clipped, so each spot must lie at least side/2 from every edge. For an even side the
            // square sits one pixel off centre: side 4 at x 10 covers 8 to 11, while side 5 covers
            // 8 to 12.
            for (int s = 0; s + 1 < spots.Length; s += 2)
                for (int y = spots[s + 1] - side / 2; y < spots[s + 1] - side / 2 + side; y++)
                    for (int x = spots[s] - side / 2; x < spots[s] - side / 2 + side; x++)
                        f[y * width + x] = 255;
            return f;
        }

        /// <summary>Writes one folder a sensor and points the stand-in at them.</summary>
        public static string[] Sensors(int width, int height, params IList<byte[]>[] framesPerSensor)
        {
            string[] dirs = new string[framesPerSensor.Length];
            for (int i = 0; i < dirs.Length; i++)
            {
                dirs[i] = TempFolder();
                for (int n = 0; n < framesPerSensor[i].Count; n++)
                {
                    // Four-digit zero-padded names (0000.pgm, 0001.pgm) keep alphabetical order
                    // equal to frame order for up to 10000 frames.
                    using (var fs = new FileStream(Path.Combine(dirs[i], n.ToString("D4") + ".pgm"), FileMode.Create))
                    {
                        // This is the binary PGM header: magic P5, then width and height, then a
                        // maximum grey of 255. The raw bytes follow directly, so each frame must
                        // hold exactly width × height bytes.
                        byte[] header = System.Text.Encoding.ASCII.GetBytes("P5\n" + width + " " + height + "\n255\n");
                        fs.Write(header, 0, header.Length);
                        fs.Write(framesPerSensor[i][n], 0, framesPerSensor[i][n].Length);
                    }
                }
            }
            Environment.SetEnvironmentVariable("EYERIS_SENSORS", string.Join(":", dirs));
            return dirs;
        }
    
        public class Notifier : IResolutionChangeNotifier
        {
            public event ResolutionChangedHandler ResolutionChanged;

            /// <summary>
            /// The event is raised with no null check, so a handler must be attached before Change
            /// is called.
            /// </summary>
            public void Change(int w, int h)
            {
                ResolutionChanged(this, new ResolutionChangedEventArgs(w, h));
            }
        }

        /// <summary>
        /// This flag makes sure the config base path is assigned only on the first call, before the
        /// first GetInstance, and then stays the same for the whole run.
        /// </summary>
        static bool Configured;

        /// <summary>The settings, with their folder in a temporary one.</summary>
        public static GlobalSettings Settings()
        {
            if (!Configured)
            {
                GlobalSettings.ExternalConfigBasePath = TempFolder();
                Configured = true;
            }
            return GlobalSettings.GetInstance();
        }

        /// <summary>
        /// Plays the frames through E3 sensor stand-ins into a MultiSensorFacade, as a caller joins
        /// them; prepare runs between Start and the first frames. Gives the blob events.
        /// </summary>
        public static List<string> Track(Action<MultiSensorFacade> prepare, params IList<byte[]>[] framesPerSensor)
        {
            GlobalSettings s = Settings();
            string[] dirs = Sensors(752, 768, framesPerSensor);
            VideoSource.Model = DeviceModel.E3;
            var facade = new MultiSensorFacade();
            var events = new List<string>();
            int stopped = 0;
            // Each handler records the action, the blob ID and the filtered centre rounded to
            // whole pixels, e.g. "DOWN 1 10 10". Math.Round sends halves to even, so 10.5 becomes
            // 10. The lock guards the list in case events arrive on another thread.
            BlobEventHandler log(string action) => (sender, a) =>
            {
                lock (events)
                    events.Add(action + " " + a.Blob.ID + " " + Math.Round(a.Blob.FilteredCenterX) + " " + Math.Round(a.Blob.FilteredCenterY));
            };
            facade.BlobDown += log("DOWN");
            facade.BlobMove += log("MOVE");
            facade.BlobUp += log("UP");
            // The count is kept with an atomic increment, since Stopped may be raised off the
            // test's thread.
            facade.Stopped += (sender, e) => Interlocked.Increment(ref stopped);
            facade.Start();
            if (prepare != null)
                prepare(facade);
            // All sensors are expected to run only when IsEBEnabled is set. Otherwise exactly one
            // Stopped event is awaited, however many frame lists were given.
            int sensors = s.IsEBEnabled ? framesPerSensor.Length : 1;
            // This polls every 20 ms for at most 1000 rounds, about 20 seconds in all.
            for (int i = 0; i < 1000 && stopped < sensors; i++)
                Thread.Sleep(20);
            facade.Stop();
            // The folders are removed before the count is checked, so a timed-out run still cleans
            // up.
            foreach (string dir in dirs)
                Directory.Delete(dir, true);
            Assert.Equal(sensors, stopped);
            return events;
        }

        /// <summary>Track with two sensors, both started (IsEBEnabled).</summary>
        public static List<string> TrackTwo(Action<MultiSensorFacade> prepare, IList<byte[]> first, IList<byte[]> second)
        {
            GlobalSettings s = Settings();
            // In the finally block the setting goes back to false rather than to its earlier
            // value. A failing Track therefore still leaves it off for later tests.
            s.IsEBEnabled = true;
            try
            {
                return Track(prepare, first, second);
            }
            finally
            {
                s.IsEBEnabled = false;
            }
        }

        public static List<byte[]> Repeat(int count, byte[] frame)
        {
            // Every entry is the same array instance, so the frames share one buffer.
            var frames = new List<byte[]>();
            for (int i = 0; i < count; i++)
                frames.Add(frame);
            return frames;
        }

        public static List<byte[]> Join(params List<byte[]>[] parts)
        {
            var frames = new List<byte[]>();
            foreach (var part in parts)
                frames.AddRange(part);
            return frames;
        }

        public static List<byte[]> Dark(int count)
        {
            return Repeat(count, Frame(752, 768, 0));
        }

        /// <summary>
        /// Each spot becomes a 5 × 5 bright square, reaching from spot − 2 to spot + 2 on both
        /// axes.
        /// </summary>
        public static List<byte[]> Spot(int count, params int[] spots)
        {
            return Repeat(count, Frame(752, 768, 5, spots));
        }

        /// <summary>
        /// A calibration of 800 x 600 whose source grid spans the camera from (0, 0) to (700, 700):
        /// a camera point (x, y) lies on the screen at (shift + 1.1 x, 30 + 540 / 700 y).
        /// </summary>
        public static ECalibration Calibration(string name, double shiftXRatio)
        {
            var c = new ECalibration(name, 800, 600, null) { ShiftXRatio = shiftXRatio };
            c.LoadDestinationPoints();
            var src = new List<EVector>();
            // Source points go row by row, with j as the outer loop, and are evenly spaced from 0
            // to 700. With H = 5, for instance, the columns fall at 0, 175, 350, 525 and 700. H
            // and V must each be at least 2, or the spacing divides by zero.
            for (int j = 0; j < c.V; j++)
                for (int i = 0; i < c.H; i++)
                    src.Add(new EVector(i * 700.0 / (c.H - 1), j * 700.0 / (c.V - 1)));
            c.SourcePoints = src;
            return c;
        }
    }
}
