using System;
using System.Net;
using System.Net.Sockets;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// TCP transport: commands and replies use the same framing as UDP over one stream, so only
    /// connecting, closing and draining differ from UDPCom.
    /// </summary>
    internal class TCPCom : UDPCom
    {
        #region Fields

        /// <summary>
        /// How long SocketConnet waits for the drive to accept the connection.
        /// </summary>
        private const int CONNECT_TIMEOUT = 5000;

        #endregion

        #region IPCom Members

        /// <summary>
        /// Binds to HostAddress (or any local address) on a free port and connects to the drive,
        /// waiting at most CONNECT_TIMEOUT ms.
        /// </summary>
        protected override bool SocketConnet(IPAddress addr, IPAddress localAddr, ushort port)
        {
            try
            {
                _socket = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                _socket.NoDelay = true;
                IPAddress local = localAddr ?? (addr.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any);
                _socket.Bind(new IPEndPoint(local, 0));
                if (!_socket.ConnectAsync(new IPEndPoint(addr, port)).Wait(CONNECT_TIMEOUT) || !_socket.Connected)
                {
                    InternalDisconnect();
                    return false;
                }
                return true;
            }
            catch
            {
                InternalDisconnect();
                return false;
            }
        }

        protected override void InternalDisconnect()
        {
            if (_socket != null)
            {
                try
                {
                    _socket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
                _socket.Close();
                _socket = null;
            }
        }

        /// <summary>
        /// Reads and drops every byte already waiting (the rest of an earlier reply).
        /// </summary>
        protected override void ClearSocketBuffer()
        {
            if (_socket == null)
            {
                return;
            }
            byte[] buffer = new byte[MAX_DATAGRAM];
            while (_socket.Available > 0)
            {
                _socket.Receive(buffer);
            }
        }

        #endregion
    }
}
