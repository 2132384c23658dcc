/*
 * Lists V4L2 devices by having the native library write a description of all of them into a text
 * buffer and parsing that text. Entries are separated by "::" and each entry is "name;path";
 * entries with fewer than two fields are skipped. IDs are assigned from 0 in order, counting only
 * the kept entries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using TELVAREN.VideoDev.Interfaces;

namespace TELVAREN.VideoDev.Linux
{
    class V4L2Explorer : IDeviceExplorer
    {
        #region Methods

        [DllImport("libv4l2ctrl", CallingConvention = CallingConvention.Cdecl)]
        static extern void Enumerate(StringBuilder b);

        #endregion

        #region IDeviceExplorer Members

        public VideoDevice[] EnumerateAllDevices()
        {
            IList<VideoDevice> devices = new List<VideoDevice>();
            // Capacity of 4000 characters gives the native call room to write into the buffer.
            StringBuilder sb = new StringBuilder(4000);
            Enumerate(sb);

            string dev = sb.ToString();
            if (!string.IsNullOrEmpty(dev))
            {
                string[] paths = dev.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                int counter = 0;
                foreach (string path in paths)
                {
                    // For example, "cam;/dev/video0::bad" yields one device with ID 0; "bad" has
                    // no ';' and is dropped, and any fields after the path are ignored.
                    string[] vals = path.Split(new char[] { ';' });
                    if (vals.Length > 1)
                    {
                        devices.Add(new V4L2Device(counter, vals[0], vals[1]));
                        counter++;
                    }
                }
            }
            // Copies the list into an array, which is empty when nothing was parsed.
            VideoDevice[] devs = new VideoDevice[devices.Count];
            int count1 = 0;
            foreach (VideoDevice d in devices)
            {
                devs[count1] = d;
                count1++;
            }

            return devs;

        }

        #endregion
    }
}
