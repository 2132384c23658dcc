// Stand-in for DirectShowLib, the .NET binding of the Windows DirectShow host API, which no
// registry serves here. It holds only the types and members that TELVAREN.VideoDev names, so that
// the Windows paths compile; this host has no DirectShow devices. Interfaces are declared only.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
    }

    public static class MediaSubType
    {
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid YUY2 = new Guid("32595559-0000-0010-8000-00aa00389b71");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
    }

    public enum PinDirection { Input, Output }

    public enum VideoProcAmpProperty { Brightness, Contrast, Saturation, Sharpness, Gamma, WhiteBalance, BacklightCompensation }

    [Flags]
    public enum VideoProcAmpFlags { Auto = 1, Manual = 2 }

    public enum CameraControlProperty { Exposure = 4 }

    [Flags]
    public enum CameraControlFlags { Auto = 1, Manual = 2 }

    public class DsDevice : IDisposable
    {
        public IMoniker Mon { get; private set; }
        public string Name { get; private set; }
        public string DevicePath { get; private set; }

        /// <summary>The devices of a category on this host: it has no DirectShow devices.</summary>
        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            return new DsDevice[0];
        }

        /// <summary>
        /// Disposing does nothing in this stub, whereas DirectShowLib's DsDevice releases its
        /// moniker.
        /// </summary>
        public void Dispose()
        {
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Width;
        public int Height;
        public short BitCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public BitmapInfoHeader BmiHeader;
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType == null)
                return;
            // Only the format block is freed here; DirectShowLib's version also releases the
            // unkPtr COM pointer and clears it.
            if (mediaType.formatSize != 0)
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
            mediaType.formatSize = 0;
            mediaType.formatPtr = IntPtr.Zero;
        }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                throw new COMException(GetErrorText(hr), hr);
        }

        public static string GetErrorText(int hr)
        {
            // Gives only the hexadecimal code, where DirectShowLib asks DirectShow's
            // AMGetErrorText for a description.
            return "HRESULT 0x" + hr.ToString("X8");
        }
    }

    public static class DsFindPin
    {
        public static IPin ByCategory(IBaseFilter filter, Guid category, int index)
        {
            // Always null in this stub, while DirectShowLib searches the filter's pins for the
            // index-th one in that category.
            return null;
        }

        public static IPin ByDirection(IBaseFilter filter, PinDirection direction, int index)
        {
            return null;
        }
    }

    /// <summary>
    /// These are plain empty classes here; in DirectShowLib they are COM classes whose construction
    /// creates the DirectShow objects.
    /// </summary>
    public class FilterGraph { }

    public class SampleGrabber { }

    public class NullRenderer { }

    public interface IPin { }

    public interface IBaseFilter { }

    public interface IMediaSample { }

    public interface IMediaEvent { }

    public interface IMediaFilter
    {
        int SetSyncSource(object clock);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface IFilterGraph2
    {
        int AddSourceFilterForMoniker(IMoniker moniker, IBindCtx ctx, string filterName, out IBaseFilter filter);
        int AddFilter(IBaseFilter filter, string name);
        int Connect(IPin output, IPin input);
    }

    public interface IAMVideoProcAmp
    {
        int GetRange(VideoProcAmpProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out VideoProcAmpFlags capsFlags);
        int Set(VideoProcAmpProperty property, int value, VideoProcAmpFlags flags);
        int Get(VideoProcAmpProperty property, out int value, out VideoProcAmpFlags flags);
    }

    public interface IAMCameraControl
    {
        int GetRange(CameraControlProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out CameraControlFlags capsFlags);
        int Set(CameraControlProperty property, int value, CameraControlFlags flags);
        int Get(CameraControlProperty property, out int value, out CameraControlFlags flags);
    }

    public interface IAMStreamConfig
    {
        int SetFormat(AMMediaType mediaType);
        int GetFormat(out AMMediaType mediaType);
        int GetNumberOfCapabilities(out int count, out int size);
        int GetStreamCaps(int index, out AMMediaType mediaType, IntPtr streamCaps);
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double sampleTime, IMediaSample sample);
        int BufferCB(double sampleTime, IntPtr buffer, int bufferLen);
    }

    public interface ISampleGrabber
    {
        int SetMediaType(AMMediaType mediaType);
        int GetConnectedMediaType(AMMediaType mediaType);
        int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback);
    }
}
