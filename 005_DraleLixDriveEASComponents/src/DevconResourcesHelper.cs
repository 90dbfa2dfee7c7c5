using System;
using System.IO;
using System.Runtime.InteropServices;
using DraleLix.Drive.EASComponents.Properties;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Gives the device-restart tool (devcon) that USBCom runs to reset stuck USB ports.
    /// </summary>
    internal static class DevconResourcesHelper
    {
        /// <summary>
        /// Writes the embedded devcon that suits the process bitness (devcon64 or devcon32) to the
        /// temp folder once and returns its path. Returns the path even if writing failed, so the
        /// caller's run fails quietly; never throws.
        /// </summary>
        internal static string GetRelevatDevconPath()
        {
            string name = Environment.Is64BitProcess ? "devcon64" : "devcon32";
            string path = Path.Combine(Path.GetTempPath(), name + ".exe");
            try
            {
                if (!File.Exists(path))
                {
                    byte[] data = Environment.Is64BitProcess ? EmbeddedResources.devcon64 : EmbeddedResources.devcon32;
                    File.WriteAllBytes(path, data);
                    if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                    }
                }
            }
            catch
            {
            }
            return path;
        }
    }
}
