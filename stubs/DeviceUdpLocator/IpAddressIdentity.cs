// Stand-in for the DeviceUdpLocator library's IpAddressIdentity (a drive found on the network by UdpLocator).
using System.Net;

namespace DeviceUdpLocator
{
    /// <summary>
    /// A drive that answered the locator.
    /// </summary>
    public class IpAddressIdentity
    {
        /// <summary>
        /// The drive's identity (its serial number).
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// The drive's address.
        /// </summary>
        public IPAddress DeviceIpAddress { get; set; }

        /// <summary>
        /// The local address that reached the drive.
        /// </summary>
        public IPAddress NicIpAddress { get; set; }
    }
}
