// Stand-in for System.Management's ManagementObject (one WMI row); its properties come from ./PnPDevices.txt.
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// One row of a query: property values by name.
    /// </summary>
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// The value of a property, or null when the row does not have it.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return _properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }
}
