using System.Net;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Address settings of a UDP or TCP link.
    /// </summary>
    public interface IIPBaseInfo
    {
        /// <summary>
        /// Drive IP address.
        /// </summary>
        IPAddress Address { get; }

        /// <summary>
        /// Local (computer) IP address; null for any.
        /// </summary>
        IPAddress HostAddress { get; }

        /// <summary>
        /// Drive port.
        /// </summary>
        ushort Port { get; }
    }
}
