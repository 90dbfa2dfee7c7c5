// Stand-in for System.Management's ManagementObjectSearcher (Windows WMI queries); reads ./PnPDevices.txt instead.
namespace System.Management
{
    /// <summary>
    /// Runs a WMI query. The library asks only for Win32_PnPEntity: its rows are the devices
    /// listed in PnPDevices.txt in the working folder (written by the stand-in drive).
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Creates a searcher for the given WQL query.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
        }

        /// <summary>
        /// The devices of the device table.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            return ManagementObjectCollection.ReadDeviceTable();
        }

        /// <summary>
        /// Nothing to release: the table is read whole by Get.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
