namespace DraleLix.Drive.EASComponents
{
    using System;
    using System.IO.Ports;
    using System.Net;

    /// <summary>
    /// In this object you hold the IPAddress and port info.
    /// </summary>
    public class IPBaseInfo : IIPBaseInfo, IComparable
    {
        private IPAddress _address;
        private IPAddress _host_address;
        private ushort _port;

        #region constructor
        /// <summary>
        /// Initiate ipbaseinfo object with higher level information
        /// </summary>
        /// <param name="address"></param>
        /// <param name="hostAddress"></param>
        /// <param name="port"></param>
        public IPBaseInfo(IPAddress address, IPAddress hostAddress, ushort port = 5001)
        {
            _address = address;
            _port = port;
            _host_address = hostAddress;
        }
        #endregion constructor

        /// <summary>
        /// Drive Ip address
        /// </summary>
        public IPAddress Address
        {
            get
            {
                return _address;
            }
        }

        /// <summary>
        /// Computer ip address
        /// </summary>
        public IPAddress HostAddress
        {
            get
            {
                return _host_address;
            }
        }

        /// <summary>
        /// Port Number must be equal to the drive port eas is set to
        /// </summary>
        public ushort Port
        {
            get
            {
                return _port;
            }
        }

        /// <summary>
        /// compares 2 objects.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            if(obj == null)
            {
                return -1;
            }

            // Any object that is not an IIPBaseInfo returns -2, so -1 and -2 tell a null apart
            // from a foreign type; neither value is an ordering.
            IIPBaseInfo ip = obj as IIPBaseInfo;
            if(ip == null)
            {
                return -2;
            }

            // Addresses are compared by value (IPAddress does not overload !=). The result only
            // says which field differs first, never which side is larger.
            if (!Equals(Address, ip.Address))
            {
                return 1;
            }
            else if (!Equals(HostAddress, ip.HostAddress))
            {
                return 2;
            }
            else if (Port != ip.Port)
            {
                return 3;
            }
            else
            {
                return 0;
            }
        }
    }
}
