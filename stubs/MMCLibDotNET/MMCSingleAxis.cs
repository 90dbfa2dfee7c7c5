// Stand-in for the GMAS MMC library's axis class (MMCSingleAxis): only the members CANBusGMAS calls; raw CAN frames travel as UDP datagrams on loopback to the stand-in drive.
using System;
using System.Net;
using System.Net.Sockets;
using GallerexMotionControl.GMAS.EASComponents.MMCLibDotNET.InternalArgs;

namespace GallerexMotionControl.GMAS.EASComponents.MMCLibDotNET
{
    /// <summary>
    /// One axis of the controller. A raw frame is one datagram to 127.0.0.1:(DRIVE_PORT+1)
    /// (default 5002): 4 bytes COB-ID little-endian, 1 byte DLC, 8 data bytes; the reply comes
    /// back in the same format.
    /// </summary>
    public class MMCSingleAxis
    {
        /// <summary>
        /// How long a raw frame waits for its reply.
        /// </summary>
        private const int REPLY_TIMEOUT_MS = 1000;

        private readonly object _lock = new object();
        private readonly UdpClient _socket;
        private readonly IPEndPoint _target;
        private readonly int _handle;

        /// <summary>
        /// The axis named axisName on the connection handle.
        /// </summary>
        public MMCSingleAxis(string axisName, int handle)
        {
            DriveID = NodeIdFromName(axisName);
            _handle = handle;
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = 5001;
            int parsed;
            string text = Environment.GetEnvironmentVariable("DRIVE_PORT");
            if (!string.IsNullOrEmpty(text) && int.TryParse(text, out parsed)) port = parsed;
            _target = new IPEndPoint(IPAddress.Loopback, port + 1);
        }

        /// <summary>
        /// The CAN node ID of the axis's drive. The stand-in controller's axis table: the number
        /// the axis name ends with ("a01" is node 1), or node 1 when it ends with none.
        /// </summary>
        public UInt16 DriveID { get; private set; }

        private static UInt16 NodeIdFromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return 1;
            int start = name.Length;
            while (start > 0 && char.IsDigit(name[start - 1])) start--;
            UInt16 id;
            if (start < name.Length && UInt16.TryParse(name.Substring(start), out id) && id > 0 && id < 128)
                return id;
            return 1;
        }

        /// <summary>
        /// Sends a raw frame and waits for the node's reply. NMT frames (COB-ID 0) get no reply.
        /// Throws TimeoutException when no reply comes, InvalidOperationException when the axis's
        /// connection handle is not online.
        /// </summary>
        public void SendAndReceiveCANRawData(int cobID, byte length, byte[] data, out SendReceiveCANRawData result)
        {
            if (!MMCConnection.IsOnline(_handle)) throw new InvalidOperationException("Connection handle is not online");
            byte[] datagram = new byte[13];
            BitConverter.GetBytes(cobID).CopyTo(datagram, 0);
            datagram[4] = length;
            if (data != null) Array.Copy(data, 0, datagram, 5, Math.Min(Math.Min((int)length, 8), data.Length));

            lock (_lock)
            {
                // Drop replies that came after an earlier call gave up waiting.
                while (_socket.Available > 0)
                {
                    IPEndPoint stale = new IPEndPoint(IPAddress.Any, 0);
                    _socket.Receive(ref stale);
                }

                _socket.Send(datagram, datagram.Length, _target);
                if (cobID == 0)
                {
                    result = new SendReceiveCANRawData() { Data = new byte[8], DataLength = 0 };
                    return;
                }

                _socket.Client.ReceiveTimeout = REPLY_TIMEOUT_MS;
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] reply;
                try
                {
                    reply = _socket.Receive(ref from);
                }
                catch (SocketException ex)
                {
                    throw new TimeoutException("No reply from CAN node", ex);
                }
                byte[] replyData = new byte[8];
                int dlc = reply.Length >= 5 ? Math.Min((int)reply[4], 8) : 0;
                Array.Copy(reply, 5, replyData, 0, Math.Min(dlc, Math.Max(reply.Length - 5, 0)));
                result = new SendReceiveCANRawData() { Data = replyData, DataLength = dlc };
            }
        }
    }
}
