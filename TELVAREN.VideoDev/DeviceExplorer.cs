/*
 * Chooses a platform device explorer once at construction, DirectShow on Windows and V4L2 on Unix,
 * and builds lookup helpers on top of its enumeration. Each lookup enumerates devices again, so it
 * reflects the devices present at call time, and returns the first match in enumeration order or
 * null. If the OS is neither platform, Exp stays null and every lookup throws
 * NotSupportedException from EnumerateAllDevices.
 */
using System;
using System.Linq;
using DirectShowLib;
using TELVAREN.VideoDev.Helper;
using TELVAREN.VideoDev.Interfaces;
using TELVAREN.VideoDev.Linux;


namespace TELVAREN.VideoDev
{
    public class DeviceExplorer : IDeviceExplorer
    {
        #region Members

        /// <summary>
        /// The platform explorer that does the enumeration; it stays null on an unrecognised OS.
        /// </summary>
        IDeviceExplorer Exp;

        #endregion

        #region Constructors

        public DeviceExplorer()
        {
            // For any other OS result neither branch runs.
            if (OSHelper.GetCurrentOS() == Enums.OS.Windows)
            {
                Exp = new Windows.DirectShowExplorer();
            }
            else if (OSHelper.GetCurrentOS() == Enums.OS.Unix)
            {
                Exp = new V4L2Explorer();
            }
        }

        #endregion

        #region Methods

        public VideoDevice[] EnumerateAllDevices()
        {
            if (Exp != null)
            {
                return Exp.EnumerateAllDevices();
            }
            else
            {
                throw new NotSupportedException();
            }

        }

        public VideoDevice GetById(int id)
        {
            // Compares the ID exactly and returns the first device that matches.
            VideoDevice[] devices = this.EnumerateAllDevices();
            foreach (VideoDevice d in devices)
            {
                if (d.ID == id)
                    return d;
            }

            return null;

        }

        public VideoDevice GetByName(string name)
        {
            // Uses exact, case-sensitive string equality on the name.
            VideoDevice[] devices = this.EnumerateAllDevices();
            foreach (VideoDevice d in devices)
            {
                if (d.Name == name)
                    return d;
            }

            return null;
        }

        /// <summary>
        /// Matching uses case-sensitive substring tests on both name and path; when name is null or
        /// empty, devPath is ignored.
        /// </summary>
        public VideoDevice GetByNameAndPathContains(string name, string devPath)
        {

            VideoDevice vd = null;
            var devices = this.EnumerateAllDevices();
            if (devices.Length == 0) return vd;

            // For example, a null name with devices [camA, camB] returns camA whatever devPath
            // holds.
            if (string.IsNullOrEmpty(name))
                vd = devices[0];
            else
            {
                foreach (VideoDevice d in devices)
                {
                    if (d.Name.Contains(name) && d.Path.Contains(devPath))
                    {
                        vd = d;
                        break;
                    }
                }
            }

            return vd;
        }


        /// <summary>
        /// if null or empty, then return 1st value, otherwise, 
        /// find first value that contains input string
        /// </summary>
        public VideoDevice GetByNameContains(string name)
        {

            // Also returns null when no device has a matching name.
            VideoDevice vd = null;
            var devices = this.EnumerateAllDevices();
            if (devices.Length == 0) return vd;

            // An empty name returns the first enumerated device instead of null, as the summary
            // above describes.
            if (string.IsNullOrEmpty(name))
                vd = devices[0];
            else
            {
                foreach (VideoDevice d in devices)
                {
                    if (d.Name.Contains(name))
                    {
                        vd = d;
                        break;
                    }
                }
            }

            return vd;
        }

        public VideoDevice GetByPathContains(string path)
        {
            VideoDevice[] devices = this.EnumerateAllDevices();

            foreach (VideoDevice d in devices)
            {
                // An empty path matches the first device, because Contains with an empty string
                // returns true.
                if (d.Path.Contains(path))
                    return d;
            }

            return null;
        }

        #endregion
    }
}
