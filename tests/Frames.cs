using System;
using System.Collections.Generic;
using System.IO;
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
            string dir = Path.Combine(Path.GetTempPath(), "eyeris-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A dark frame with a bright square of the given side centred on each spot.</summary>
        public static byte[] Frame(int width, int height, int side, params int[] spots)
        {
            byte[] f = new byte[width * height];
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
                    using (var fs = new FileStream(Path.Combine(dirs[i], n.ToString("D4") + ".pgm"), FileMode.Create))
                    {
                        byte[] header = System.Text.Encoding.ASCII.GetBytes("P5\n" + width + " " + height + "\n255\n");
                        fs.Write(header, 0, header.Length);
                        fs.Write(framesPerSensor[i][n], 0, framesPerSensor[i][n].Length);
                    }
                }
            }
            Environment.SetEnvironmentVariable("EYERIS_SENSORS", string.Join(":", dirs));
            return dirs;
        }
    }
}
