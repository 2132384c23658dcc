/*
 * Classifies the running operating system by substring matching on the platform name. Any platform
 * whose name contains neither "Win" nor "Unix" yields Unknown.
 */
using System;

namespace TELVAREN.VideoDev.Helper
{
    using TELVAREN.VideoDev.Enums;  

    public class OSHelper
    {
        public static OS GetCurrentOS()
        {
            OperatingSystem os = Environment.OSVersion;
            String s = os.Platform.ToString();
            // PlatformID names such as Win32NT and Win32Windows contain "Win", so they all map to
            // Windows.
            if (s.Contains("Win"))
            {
                return OS.Windows;
            }
            else if (s.Contains("Unix"))
            {
                return OS.Unix;

            }
            else
            {
                return OS.Unknown;
            }
        }
    }
}
