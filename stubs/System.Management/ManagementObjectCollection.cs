// Stand-in for System.Management's ManagementObjectCollection (WMI query results); filled from ./PnPDevices.txt.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// The rows a query returned.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        /// <summary>
        /// The device table: one device a line, "Caption&lt;TAB&gt;Manufacturer", in the working folder.
        /// </summary>
        public const string DeviceTableFile = "PnPDevices.txt";

        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        /// <summary>
        /// Reads the device table; no file (or an unreadable one) means no devices.
        /// </summary>
        internal static ManagementObjectCollection ReadDeviceTable()
        {
            var items = new List<ManagementObject>();
            try
            {
                if (File.Exists(DeviceTableFile))
                {
                    foreach (string line in File.ReadAllLines(DeviceTableFile))
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }
                        string[] parts = line.Split('\t');
                        var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        properties["Caption"] = parts[0];
                        properties["Manufacturer"] = parts.Length > 1 ? parts[1] : null;
                        items.Add(new ManagementObject(properties));
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return new ManagementObjectCollection(items);
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Nothing to release: the rows are held in memory.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
