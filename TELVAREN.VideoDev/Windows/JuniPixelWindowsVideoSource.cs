/*
 * Wraps a native capture board library behind the video source interface. Start creates a native
 * handle, then initializes and starts capture on it. The handle is kept in a field and passed to
 * every later native call, so GetImage, SetPropertyValue and Dispose rely on Start having run
 * first. Frames come back as raw native pointers, and exposure is the only property that can be
 * set.
 */
using System;
using System.Runtime.InteropServices;
using TELVAREN.VideoDev.Enums;

namespace TELVAREN.VideoDev.Windows
{
    public class JuniPixelWindowsVideoSource : VideoDevice, IVideoSource
    {
        [DllImport("TELVAREN.JuniBoardLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateReference();

        [DllImport("TELVAREN.JuniBoardLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean Initialize(IntPtr ptr);

        [DllImport("TELVAREN.JuniBoardLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean Start(IntPtr ptr);

        [DllImport("TELVAREN.JuniBoardLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean Stop(IntPtr ptr);

        [DllImport("TELVAREN.JuniBoardLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe char* GetImage(IntPtr ptr);

        [DllImport("TELVAREN.JuniBoardLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetExposure(IntPtr ptr, int exposure);

        public JuniPixelWindowsVideoSource() : 
            base(0, "Solvenex JuniPixel Board", "/")
        {

        }

        /// <summary>
        /// Native handle returned by CreateReference; it stays zero until Start runs.
        /// </summary>
        private IntPtr Ref;

        public unsafe IntPtr GetImage()
        {
            // Wraps the native pointer in an IntPtr; no pixel data is copied here.
            return new IntPtr(GetImage(Ref));
        }

        public bool IsNewFrame()
        {
            // Reports a new frame on every call, so each GetImage result is treated as fresh.
            return true;
        }

        public void Start()
        {
            Ref = CreateReference();

            if (Ref != IntPtr.Zero)
            {
                // The && short-circuits, so the native Start runs only after Initialize succeeds;
                // either failure throws.
                if (!(Initialize(Ref) && Start(Ref)))
                {
                    throw new ApplicationException("Could not connect to device!");
                }
            }
            else
            {
                throw new ApplicationException("Could not connect to device!");
            }
        }

        public void Dispose()
        {
            // A false result from the native stop call is raised as an exception.
            if (!Stop(Ref))
            {
                throw new ApplicationException("Disconnecting device was not successful!");
            }
        }

        public override int SetPropertyValue(PropertyValue propId, int val)
        {
            if (propId == PropertyValue.Exposure)
            {
                // The value goes to the native setter unchanged, and the 1 returned below does not
                // come from the native call.
                SetExposure(Ref, val);
            }
            else
            {
                throw new NotSupportedException();
            }

            return 1;
        }

        public override int SetPropertyValue(PropertyValue propId, int val, ValueType type)
        {
            // The value type is ignored, and the call goes to the two-argument overload.
            return SetPropertyValue(propId, val);
        }

        public override int GetPropertyValue(PropertyValue propId, PropertyType propType)
        {
            throw new NotSupportedException();
        }

        public override int GetPropertyValue(PropertyValue propId, PropertyType propType, ValueType type)
        {
            throw new NotSupportedException();
        }

        public override object GetNativeDevice()
        {
            throw new NotSupportedException();
        }
    }
}
