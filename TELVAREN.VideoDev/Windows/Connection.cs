using System;

namespace TELVAREN.VideoDev.Windows
{
    public class Connection
    {
        /// <summary>
        /// Counts Win32_USBHub entries whose Description equals devicename exactly. A null name is
        /// treated as empty, and any WMI error gives 0.
        /// </summary>
        public static int NumUsbDeviceConnected(string devicename)
        {
            try
            {
                Int32 numDevices = 0;

                // Select all objects from Win32_USBHub
                string name = (devicename ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                // The name was escaped above so backslashes and quotes stay inside the quoted WQL
                // literal.
                string query = "Select * From Win32_USBHub where Description = " + "\'" + name + "\'";
                using (System.Management.ManagementObjectSearcher mySearcher = new System.Management.ManagementObjectSearcher(query))
                {
                    using (System.Management.ManagementObjectCollection collection = mySearcher.Get())
                    {
                        // Check the number of items in the collection
                        numDevices = collection.Count;
                    }
                }

                return numDevices;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return 0;
            }
        }
    }
}
