// Stand-in for the GMAS MMC library's connection class (MMCConnection): only the members CANBusGMAS calls; no controller is contacted.
using System.Collections.Generic;
using System.Net;

namespace GallerexMotionControl.GMAS.EASComponents.MMCLibDotNET
{
    /// <summary>
    /// Hands out connection handles. The stand-in controller is local, so a connection always
    /// succeeds; the CAN frames of the axes go to the stand-in drive on loopback.
    /// </summary>
    public static class MMCConnection
    {
        private static readonly HashSet<int> _online = new HashSet<int>();
        private static int _nextHandle = 1;

        /// <summary>
        /// True while the handle is connected.
        /// </summary>
        public static bool IsOnline(int handle)
        {
            lock (_online)
            {
                return _online.Contains(handle);
            }
        }

        /// <summary>
        /// Connects to the controller at target from the host address; 0 means success.
        /// </summary>
        public static int ConnectRPC(IPAddress target, IPAddress host, int port, out int handle)
        {
            lock (_online)
            {
                handle = _nextHandle++;
                _online.Add(handle);
            }
            return 0;
        }
    }
}
