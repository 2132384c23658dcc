using System;
using TELVAREN.VideoDev.Enums;
using DirectShowLib;

namespace TELVAREN.VideoDev.Windows {
    /// <summary>
    /// Opens the device lazily through a filter graph to reach its IAMVideoProcAmp and
    /// IAMCameraControl interfaces for property access.
    /// </summary>
    internal class DirectShowDevice : VideoDevice {
        private DsDevice Ds;
        private IAMVideoProcAmp vpa = null;
        private IAMCameraControl cctr = null;

        private IFilterGraph2 filterGraph = null;
        private IBaseFilter ibase = null;
        private IPin pin = null;
        private IBaseFilter baseDev;

        private bool InitDone;

        /// <summary>
        /// A video device that uses DirectShow libraries
        /// </summary>
        /// <param name="ds">A DirectShow device</param>
        public DirectShowDevice(DsDevice ds, int id, string name, string path)
            : base(id, name, path) {
            this.Ds = ds;
            this.InitDone = false;
        }

        /// <summary>
        /// Initialize DirectShow interfaces. Called whenever DirectShow functions are
        /// requested for the first time (.e.g., get/set device property).
        /// </summary>
        private void Init() {
            // Runs once per instance. If any step throws, InitDone stays false and the next call
            // builds a new graph.
            if(InitDone)
                return;
            
            this.filterGraph = new FilterGraph() as IFilterGraph2;
            this.filterGraph.AddSourceFilterForMoniker(this.Ds.Mon, null, this.Ds.Name, out this.baseDev);

            // These casts query COM interfaces on the source filter. They throw
            // InvalidCastException when the filter lacks one.
            vpa = (IAMVideoProcAmp)this.baseDev;
            cctr = (IAMCameraControl)this.baseDev;
            // Takes only the first capture pin (index 0).
            this.pin = DsFindPin.ByCategory(this.baseDev, PinCategory.Capture, 0);
            this.ibase = this.baseDev as IBaseFilter;

            this.InitDone = true;
        }

        /// <summary>
        /// Used to get the HID part after the "#" of device path.
        /// </summary>
        /// <param name="devicePath">Device path</param>
        /// <returns>Hardware ID</returns>
        static private string FilterHIDFromDevicePath(string devicePath) {
            char[] charSeparators = new char[] { '#' };

            // Returns the second '#'-separated segment, so "a#b#c" gives "b". A path without '#'
            // is returned whole.
            if(devicePath.Split(charSeparators).Length > 1)
                return devicePath.Split(charSeparators)[1];
            else
                return devicePath;

        }

        /// <summary>
        /// Sets a device's property (e.g., brightness, contrast) to a value
        /// </summary>
        /// <param name="propId">Property to set</param>
        /// <param name="val">Value for property</param>
        /// <param name="type">Set to ValueType.Relative if val corresponds to a relative value [0, 1000]</param>
        /// <returns>Zero value if successful</returns>
        public override int SetPropertyValue(PropertyValue propId, int val, ValueType type) {
            // This call is outside the try, so an Init failure propagates to the caller instead of
            // returning -1.
            Init();

            try {
                // Keeps the caller's raw input, because the auto-off test below must see it before
                // scaling and clamping change val.
                int newVal = val;

                int iMin = this.GetPropertyValue(propId, PropertyType.Minimum);
                int iMax = this.GetPropertyValue(propId, PropertyType.Maximum);

                if(type == ValueType.Relative) {
                    // Maps 0..1000 onto the device range, truncating the result: with min 0, max
                    // 255 and val 500 the result is 127. Inputs outside 0..1000 are clamped below.
                    val = (int)(iMin + (iMax - iMin) * (val / 1000.0));
                }
                if(val < iMin) val = iMin;
                if(val > iMax) val = iMax;

                if(propId == PropertyValue.Exposure || propId == PropertyValue.ExposureAuto) {
                    CameraControlFlags camControl = CameraControlFlags.Manual;

                    if(propId == PropertyValue.ExposureAuto) {
                        camControl = CameraControlFlags.Auto;
                        // Writing 0 to an auto property switches it to manual and re-applies the
                        // current absolute value, so the setting does not jump.
                        if(newVal == 0) {
                            camControl = CameraControlFlags.Manual;
                            val = GetPropertyValue(PropertyValue.ExposureAuto, PropertyType.Value);
                        }
                    }

                    // An unmapped property throws KeyNotFoundException, which is caught below and
                    // reported as -1.
                    CameraControlProperty ccProp = PropertyHelper.GenericPropToAMPCtrMapping[propId];

                    cctr.Set(ccProp, val, camControl);
                }
                else {
                    VideoProcAmpFlags amp = VideoProcAmpFlags.Manual;

                    if(propId == PropertyValue.WhiteBalanceAuto) {
                        amp = VideoProcAmpFlags.Auto;
                        if(newVal == 0) {
                            amp = VideoProcAmpFlags.Manual;
                            val = GetPropertyValue(PropertyValue.WhiteBalanceAuto, PropertyType.Value);
                        }
                    }

                    VideoProcAmpProperty ampProp = PropertyHelper.GenericPropToAMPPropMapping[propId];

                    vpa.Set(ampProp, val, amp);
                }

                // Returns 0 on success and -1 on any exception after Init.
                return 0;
            }
            catch(Exception) {
                return -1;
            }
        }

        /// <summary>
        /// Sets a device's property (e.g., brightness, contrast) to a value
        /// </summary>
        /// <param name="propId">Property to set</param>
        /// <param name="val">Value for property</param>
        /// <returns>Zero value if successful</returns>
        public override int SetPropertyValue(PropertyValue propId, int val) {
            return SetPropertyValue(propId, val, ValueType.Absolute);
        }

        /// <summary>
        /// Gets the value of a device's property.
        /// Supported values are all PropertyValue members
        /// </summary>
        /// <param name="propId">Property to get</param>
        /// <param name="propType">Type of value to get</param>
        /// <returns>Val</returns>
        public override int GetPropertyValue(PropertyValue propId, PropertyType propType, ValueType type) {
            int m_val, max, min, step, flags;
            int defaultVal;
            CameraControlFlags camControl;
            VideoProcAmpFlags amp;

            // Each call queries both the current value and the full range from the device.
            Init();

            if(propId == PropertyValue.Exposure || propId == PropertyValue.ExposureAuto) {
                CameraControlProperty ccProp = PropertyHelper.GenericPropToAMPCtrMapping[propId];

                cctr.Get(ccProp, out m_val, out camControl);

                cctr.GetRange(ccProp, out min, out max, out step, out defaultVal, out camControl);
            }
            else {
                VideoProcAmpProperty ampProp = PropertyHelper.GenericPropToAMPPropMapping[propId];

                vpa.Get(ampProp, out m_val, out amp);

                vpa.GetRange(ampProp, out min, out max, out step, out defaultVal, out amp);
            }

            // Minimum, Maximum and Default are returned before the relative conversion, so
            // ValueType affects only the current value.
            switch(propType) {
                case PropertyType.Minimum:
                    return min;
                case PropertyType.Maximum:
                    return max;
                case PropertyType.Default:
                    return defaultVal;
            }

            if(type == ValueType.Relative) {
                // Reverses the setter's scaling: with min 0, max 255 and current 128 the result is
                // 501. When max is not above min the result is 0 instead of a division by zero.
                m_val = max > min ? (int)(((double)(m_val - min) / (max - min)) * 1000.0) : 0;
            }

            return m_val;
        }

        /// <summary>
        /// Gets the value of a device's property.
        /// Supported values are all PropertyValue members
        /// </summary>
        /// <param name="propId">Property to get</param>
        /// <param name="propType">Type of value to get</param>
        /// <returns>Val</returns>
        public override int GetPropertyValue(PropertyValue propId, PropertyType propType) {
            return GetPropertyValue(propId, propType, ValueType.Absolute);
        }

        public override object GetNativeDevice() {
            return Ds;
        }

        public override void Dispose() {
            // Each release is guarded because Init may never have run, which leaves the COM fields
            // null.
            if(Ds != null)
                Ds.Dispose();

            if(cctr != null) {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(cctr);
                cctr = null;
            }

            if(vpa != null) {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(vpa);
                vpa = null;
            }

            if(baseDev != null)
                System.Runtime.InteropServices.Marshal.ReleaseComObject(baseDev);

            if(pin != null)
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pin);

            if(filterGraph != null)
                System.Runtime.InteropServices.Marshal.ReleaseComObject(filterGraph);

            if(ibase != null)
                System.Runtime.InteropServices.Marshal.ReleaseComObject(ibase);
        }
    }
}
