/*
 * Event data pairing a raw native byte pointer, stored as given, with the index of the camera it
 * belongs to.
 */
using System;

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    public class RawDataEventArgs : EventArgs
    {
        public unsafe byte* Data { get; set; }
        public int CamIndex { get; set; }

        public unsafe RawDataEventArgs (byte* data, int camIndex)
        {
            Data = data;
            CamIndex = camIndex;
        }


    }
}
