/*
 * Represents a V4L2 camera controlled through the native libv4l2ctrl library, addressing it by its
 * ID. Generic property ids are translated to V4L2 ids through PropertyHelper's V4L2 table. Get and
 * set work with either absolute values or a relative 0 to 1000 scale, mapped against the control's
 * minimum and maximum, which are read through this class's own GetPropertyValue. GetNativeDevice
 * returns null and Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVAREN.VideoDev.Linux
{
    class V4L2Device : VideoDevice
    {
        #region Methods

        public V4L2Device(int id, string name, string path)
            : base(id, name, path)
        {
        }

        #region Interop

        /// <summary>
        /// These private imports share names with the public overrides but take only ints, so calls
        /// such as SetPropertyValue(ID, (int)valId, val) bind here.
        /// </summary>
        [DllImport("libv4l2ctrl", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetPropertyValue(int camId, int valId, int val);

        [DllImport("libv4l2ctrl", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetPropertyValue(int camId, int valId, int typeId);

        #endregion


        public override int SetPropertyValue(Enums.PropertyValue propId, int val)
        {
            return SetPropertyValue(propId, val, ValueType.Absolute);
        }

        /// <param name="val">
        /// If type is Absolute, sets val directly. Otherwise, val is between 0 and 1000
        /// </param>
        public override int SetPropertyValue(Enums.PropertyValue propId, int val, ValueType type)
        {

            // The dictionary indexer throws KeyNotFoundException for a property that has no V4L2
            // mapping.
            V4L2PropertyValue valId = PropertyHelper.GenericPropToV4L2PropMapping[propId];
            int min = GetPropertyValue(propId, Enums.PropertyType.Minimum);
            int max = GetPropertyValue(propId, Enums.PropertyType.Maximum);
            if (type == ValueType.Relative)
            {
                // For example, min 0, max 255 and val 500 give 0 + 255 * 0.5 = 127.5, which
                // truncates to 127.
                val = (int)(min + (max - min) * (val / 1000.0));
            }

            // The clamp also applies to absolute values, so out-of-range input is silently limited
            // rather than rejected.
            if (val < min)
                val = min;
            if (val > max)
                val = max;
            // The native result is returned unchanged to the caller.
            return SetPropertyValue(ID, (int)valId, val);
        }

        public override int GetPropertyValue(Enums.PropertyValue propId, Enums.PropertyType propType)
        {
            return GetPropertyValue(propId, propType, ValueType.Absolute);
        }
        public override int GetPropertyValue(Enums.PropertyValue propId, Enums.PropertyType propType, ValueType type)
        {
            V4L2PropertyValue valId = PropertyHelper.GenericPropToV4L2PropMapping[propId];
            // The PropertyType enum is passed as its integer value to select which kind of value
            // native code returns.
            int val = GetPropertyValue(ID, (int)valId, (int)propType);



            if (type == ValueType.Relative)
            {
                int min = GetPropertyValue(propId, Enums.PropertyType.Minimum);
                int max = GetPropertyValue(propId, Enums.PropertyType.Maximum);
                // For example, min 0, max 255 and raw 127 give 127 / 255 * 1000 = 498.03, which
                // truncates to 498; a range where max is not greater than min yields 0 and avoids
                // a division by zero.
                val = max > min ? (int)(((double)(val - min) / (max - min)) * 1000.0) : 0;

            }


            return val;
        }

        public override object GetNativeDevice()
        {
            return null;
        }
        #endregion


        public override void Dispose()
        {
        }
    }
}
