/*
 * Holds three static lookup tables that translate the library's generic property enum into
 * platform ids. One table maps to V4L2 controls. The other two map to DirectShow, one to
 * VideoProcAmp properties and one to CameraControl properties. The V4L2 table covers all ten
 * generic properties listed here, while the DirectShow side splits them across its two tables. The
 * fields are public and static, so any change to them affects every caller.
 */
using System.Collections.Generic;
using TELVAREN.VideoDev.Linux;
using DirectShowLib;

namespace TELVAREN.VideoDev
{
    public class PropertyHelper
    {
        /// <summary>
        /// V4L2Device indexes this table directly, so removing an entry makes that property throw
        /// KeyNotFoundException there.
        /// </summary>
        public static IDictionary<Enums.PropertyValue, V4L2PropertyValue> GenericPropToV4L2PropMapping = new Dictionary<Enums.PropertyValue, V4L2PropertyValue>()
            {
		        {Enums.PropertyValue.Brightness,V4L2PropertyValue.Brightness},
                {Enums.PropertyValue.Gamma,V4L2PropertyValue.Gamma},
                {Enums.PropertyValue.Exposure,V4L2PropertyValue.Exposure},
                {Enums.PropertyValue.BacklightCompensation,V4L2PropertyValue.BacklightCompensation},
                {Enums.PropertyValue.Contrast,V4L2PropertyValue.Contrast},
                {Enums.PropertyValue.ExposureAuto,V4L2PropertyValue.ExposureAuto},
                {Enums.PropertyValue.Saturation,V4L2PropertyValue.Saturation},
                {Enums.PropertyValue.Sharpness,V4L2PropertyValue.Sharpness},
                {Enums.PropertyValue.WhiteBalance,V4L2PropertyValue.WhiteBalance},
                {Enums.PropertyValue.WhiteBalanceAuto,V4L2PropertyValue.WhiteBalanceAuto}
            };

        /// <summary>
        /// Both WhiteBalance and WhiteBalanceAuto map to the same VideoProcAmp property, so this
        /// table alone cannot tell them apart; Exposure and ExposureAuto have no entry here.
        /// </summary>
        public static IDictionary<Enums.PropertyValue, VideoProcAmpProperty> GenericPropToAMPPropMapping = new Dictionary<Enums.PropertyValue, VideoProcAmpProperty>(){
                {Enums.PropertyValue.Brightness,VideoProcAmpProperty.Brightness},
                {Enums.PropertyValue.Gamma,VideoProcAmpProperty.Gamma},
                {Enums.PropertyValue.BacklightCompensation,VideoProcAmpProperty.BacklightCompensation},
                {Enums.PropertyValue.Contrast,VideoProcAmpProperty.Contrast},
                {Enums.PropertyValue.Saturation,VideoProcAmpProperty.Saturation},
                {Enums.PropertyValue.Sharpness,VideoProcAmpProperty.Sharpness},
                {Enums.PropertyValue.WhiteBalance,VideoProcAmpProperty.WhiteBalance},
                {Enums.PropertyValue.WhiteBalanceAuto,VideoProcAmpProperty.WhiteBalance}
            };

        /// <summary>
        /// Exposure and ExposureAuto both map to the same CameraControl property.
        /// </summary>
        public static IDictionary<Enums.PropertyValue, CameraControlProperty> GenericPropToAMPCtrMapping = new Dictionary<Enums.PropertyValue, CameraControlProperty>(){
                {Enums.PropertyValue.Exposure,CameraControlProperty.Exposure},
                {Enums.PropertyValue.ExposureAuto,CameraControlProperty.Exposure},
            };
    }
}
