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
                
                DsDevice[] classAudDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);

                if(classAudDevices != null) {
                    VideoDevice[] devices = new VideoDevice[classAudDevices.Length];
                    for(int i = 0; i < classAudDevices.Length; i++) {
                        try {
                            if(classAudDevices[i] != null && classAudDevices[i].Name != null && classAudDevices[i].DevicePath != null)
                                devices[i] = new DirectShowDevice(classAudDevices[i], i, classAudDevices[i].Name, classAudDevices[i].DevicePath.ToString());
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
