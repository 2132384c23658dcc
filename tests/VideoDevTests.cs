using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TELVAREN.Tools.Maths;
using TELVAREN.VideoDev;
using TELVAREN.VideoDev.Enums;
using Xunit;

namespace Tests
{
    public class VideoDevTests
    {
        /// <summary>
        /// Entries are separated by "::", each written as name;path, and take IDs in list order.
        /// The list is set before the explorer is built, so each test sees only its own cameras.
        /// </summary>
        static DeviceExplorer Cameras(string list)
        {
            Environment.SetEnvironmentVariable("V4L2_CAMERAS", list);
            return new DeviceExplorer();
        }

        [Fact]
        public void FindsCamerasByIdNameAndPath()
        {
            DeviceExplorer exp = Cameras("Front Cam;/dev/video0::Rear Cam;/dev/video1");

            Assert.Equal(2, exp.EnumerateAllDevices().Length);
            Assert.Equal("Rear Cam", exp.GetById(1).Name);
            // IDs run from 0, so ID 2 is past the end of a two-camera list and gives null instead
            // of throwing.
            Assert.Null(exp.GetById(2));
            Assert.Equal("/dev/video0", exp.GetByName("Front Cam").Path);
            Assert.Equal("Rear Cam", exp.GetByNameContains("Rear").Name);
            // An empty substring matches every name, and the first camera in the list wins.
            Assert.Equal("Front Cam", exp.GetByNameContains("").Name);
            Assert.Equal("Rear Cam", exp.GetByPathContains("video1").Name);
            Assert.Equal("Front Cam", exp.GetByNameAndPathContains("Cam", "video0").Name);
            // Both substrings must match the same camera, but here they match different ones.
            Assert.Null(exp.GetByNameAndPathContains("Front", "video1"));
        }

        [Fact]
        public void SetsPropertiesRelativeAndAbsoluteClampedToTheirRange()
        {
            VideoDevice cam = Cameras("Cam;/dev/video0").GetById(0);
            int min = cam.GetPropertyValue(PropertyValue.Exposure, PropertyType.Minimum);
            int max = cam.GetPropertyValue(PropertyValue.Exposure, PropertyType.Maximum);

            // A relative 500 lands halfway between minimum and maximum, with the half taken by
            // integer division.
            cam.SetPropertyValue(PropertyValue.Exposure, 500, TELVAREN.VideoDev.ValueType.Relative);
            Assert.Equal(min + (max - min) / 2, cam.GetPropertyValue(PropertyValue.Exposure, PropertyType.Value));
            // Reading the value back as relative can lose one step to integer rounding, hence the
            // accepted range of 499 to 500.
            Assert.InRange(cam.GetPropertyValue(PropertyValue.Exposure, PropertyType.Value, TELVAREN.VideoDev.ValueType.Relative), 499, 500);

            // Absolute values beyond the range clamp to its ends, and relative ones do too: a
            // relative −1000 gives the minimum.
            cam.SetPropertyValue(PropertyValue.Exposure, max + 100);
            Assert.Equal(max, cam.GetPropertyValue(PropertyValue.Exposure, PropertyType.Value));
            cam.SetPropertyValue(PropertyValue.Exposure, -1000, TELVAREN.VideoDev.ValueType.Relative);
            Assert.Equal(min, cam.GetPropertyValue(PropertyValue.Exposure, PropertyType.Value));
        }

        [Fact]
        public void CapturesFramesFromACamera()
        {
            string file = Path.Combine(Frames.TempFolder(), "video0.yuy2");
            // The file holds two 640 × 480 YUY2 frames at 2 bytes a pixel: the first all 0, the
            // second all 7.
            byte[] frames = new byte[2 * 640 * 480 * 2];
            for (int i = 640 * 480 * 2; i < frames.Length; i++)
                frames[i] = 7;
            File.WriteAllBytes(file, frames);

            var source = new UvcVideoSource(Cameras("Cam;" + file).GetById(0));
            source.Start();
            Assert.Equal(640, source.GetWidth());
            // Each GetImage call moves to the next frame, so the reads give 0, then 7 at offset
            // 1000, and the third call gives 0 again.
            Assert.Equal(0, System.Runtime.InteropServices.Marshal.ReadByte(source.GetImage()));
            Assert.Equal(7, System.Runtime.InteropServices.Marshal.ReadByte(source.GetImage(), 1000));
            Assert.Equal(0, System.Runtime.InteropServices.Marshal.ReadByte(source.GetImage()));
            source.Dispose();

            var missing = Cameras("Cam;/no/such/camera").GetById(0);
            // A path with no file behind it fails in the constructor, not at Start.
            Assert.Throws<ApplicationException>(() => new UvcVideoSource(missing));
        }

        [Theory]
        [InlineData(DeviceModel.E2, 1024)]
        [InlineData(DeviceModel.E3, 752)]
        public void ConnectsASensorByIndexAndReceivesItsFrames(DeviceModel model, int width)
        {
            // Frame one has its 4 × 4 square over x 8 to 11 and frame two over x 18 to 21, so
            // pixel (20, 10) is dark and then bright.
            var frames = new List<byte[]> { Frames.Frame(width, 768, 4, 10, 10), Frames.Frame(width, 768, 4, 20, 10) };
            // Sensor 0 gets no frames and sensor 1 gets the two above, so index 1 is the one under
            // test.
            Frames.Sensors(width, 768, new List<byte[]>(), frames);
            VideoSource.Model = model;

            // SensorNum counts the folders in EYERIS_SENSORS, and an index past the last folder
            // yields null.
            Assert.Equal(2, VideoSource.SensorNum);
            Assert.Null(VideoSource.Connect(2));
            VideoSource source = VideoSource.Connect(1);
            // The frame width follows the model: 1024 for E2, 752 for E3.
            Assert.Equal(width, source.FrameWidth);
            var seen = new List<int>();
            var stopped = new ManualResetEvent(false);
            // The offset 10 × width + 20 is row 10, column 20.
            source.NewFrame += (s, img) => seen.Add(System.Runtime.InteropServices.Marshal.ReadByte(img, 10 * width + 20));
            source.Stopped += (s, e) => stopped.Set();
            source.Start();

            // Stopped fires once the sensor's frames are used up, and the 5-second limit keeps a
            // hang from blocking the run.
            Assert.True(stopped.WaitOne(5000));
            Assert.Equal(new[] { 0, 255 }, seen);
            Assert.True(source.IsConnected);
            source.Stop();
        }

        [Theory]
        [InlineData(DeviceModel.E2, 1024)]
        [InlineData(DeviceModel.E3, 752)]
        public void DrivesAStartedSensor(DeviceModel model, int width)
        {
            Frames.Sensors(width, 768, new List<byte[]> { new byte[width * 768] });
            VideoSource.Model = model;
            VideoSource source = VideoSource.Connect(0);
            source.Start();

            // A window of zero width is refused, while one inside the frame is accepted.
            Assert.True(source.SetWindow(56, 0, 640, 480));
            Assert.False(source.SetWindow(0, 0, 0, 480));
            source.Exposure = 120;
            Assert.Equal(120, source.Exposure);
            source.SwitchFilter(true);
            source.SetRobustMode(RobustLevel.VeryRobust);
            source.SetBinning(2, 2);
            source.setMinWindow(320, 240);
            source.setLaser(true);
            source.setTouchMode(true);
            Assert.False(source.WriteI2C(0x10, 1));
            Assert.Equal(-1, source.GetBatchId());
            Assert.Equal(0, source.LastError);
            source.Stop();
        }

        [Fact]
        public void KeepsDataAndPointsInTheEeprom()
        {
            Frames.Sensors(752, 768, new List<byte[]> { new byte[752 * 768] });
            VideoSource.Model = DeviceModel.E3;
            VideoSource source = VideoSource.Connect(0);
            // Stored data can only be read once the sensor has been started.
            Assert.Throws<ApplicationException>(() => source.LoadData());
            source.Start();

            source.SaveData(new List<double> { 1.5, -2, 3 });
            Assert.Equal(new List<double> { 1.5, -2, 3 }, source.LoadData());

            source.SavePoints(new List<EVector> { new EVector(1, 2), new EVector(3.5, 4) });
            source.Stop();

            // A fresh connection to the same index reads back the points saved before Stop, so
            // they outlast the source that wrote them.
            VideoSource again = VideoSource.Connect(0);
            again.Start();
            IList<EVector> points = again.LoadPoints();
            again.Stop();
            Assert.Equal(2, points.Count);
            Assert.Equal(3.5, points[1].X);
            Assert.Equal(4, points[1].Y);
        }
    }
}
