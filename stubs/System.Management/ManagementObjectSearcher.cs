// Stand-in for System.Management's ManagementObjectSearcher (Windows WMI queries); reads ./PnPDevices.txt instead.
namespace System.Management
{
    /// <summary>
    /// Runs a WMI query. Only "Win32_PnPEntity" is known: its rows are the devices listed in
    /// PnPDevices.txt in the working folder (written by the stand-in drive).
    /// </summary>
    public class ManagementObjectSearcher
    {
        private readonly string _queryString;

        /// <summary>
        /// Creates a searcher for the given WQL query.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        /// <summary>
        /// The devices of the device table, or none when the query is about another class.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            if (_queryString == null || _queryString.IndexOf("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return new ManagementObjectCollection(new Collections.Generic.List<ManagementObject>());
            }
            return ManagementObjectCollection.ReadDeviceTable();
        }
    }
}
