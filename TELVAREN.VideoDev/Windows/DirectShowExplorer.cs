/*
 * Lists the system's DirectShow video input devices and wraps each in a DirectShowDevice whose id
 * is its position in the list. The array has one slot per device found, and a slot stays null when
 * the device lacks a name or path or its wrapper can't be built; any failure during enumeration
 * returns null instead.
 */
using System;
using System.Runtime.InteropServices;
using DirectShowLib;
using TELVAREN.VideoDev.Interfaces;

namespace TELVAREN.VideoDev.Windows {
    internal class DirectShowExplorer : IDeviceExplorer {
        DsDevice[] capDevices = null;
        private Guid IID_IBaseFilter;
        private IBaseFilter ibase;
        IAMStreamConfig streamConfig;
        AMMediaType[] mediaTypes;

        public DirectShowExplorer() {
        }

        #region IDeviceExplorer Members

        public VideoDevice[] EnumerateAllDevices() {
            try {
                IID_IBaseFilter = new Guid("56a86895-0ad4-11ce-b03a-0020af0ba770");
                
                DsDevice[] inputDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);

                if(inputDevices != null) {
                    VideoDevice[] devices = new VideoDevice[inputDevices.Length];
                    for(int i = 0; i < inputDevices.Length; i++) {
                        try {
                            // Skipped entries keep their slot, so ids match enumeration order.
                            if(inputDevices[i] != null && inputDevices[i].Name != null && inputDevices[i].DevicePath != null)
                                devices[i] = new DirectShowDevice(inputDevices[i], i, inputDevices[i].Name, inputDevices[i].DevicePath.ToString());
                        }
                        catch(Exception) { }
                    }
                    return devices;
                }
            }
            catch(Exception) { }
            return null;
        }

        #endregion
    }
}
