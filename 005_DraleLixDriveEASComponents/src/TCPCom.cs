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
                CreateSocket(addr, localAddr, SocketType.Stream, ProtocolType.Tcp);
                _socket.NoDelay = true;
                if (!_socket.ConnectAsync(new IPEndPoint(addr, port)).Wait(CONNECT_TIMEOUT))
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
            try
            {
                _socket?.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }
            base.InternalDisconnect();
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
