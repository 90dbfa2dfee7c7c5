using System;
using System.Net;
using System.Net.Sockets;
using DraleLix.Drive.EASComponents.Utils;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// TCP transport: commands and replies use the same framing as UDP over one stream.
    /// </summary>
    internal class TCPCom : IPCom
    {
        #region Fields

        /// <summary>
        /// How long SocketConnet waits for the drive to accept the connection.
        /// </summary>
        private const int CONNECT_TIMEOUT = 5000;

        private const int READ_CHUNK = 65536;

        private Socket _socket;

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
        /// Drops any late reply first, so it is not read as the answer to this data, then writes
        /// the bytes unchanged.
        /// </summary>
        protected override bool WriteBinData(byte[] data, out string error, int timeout)
        {
            try
            {
                ClearSocketBuffer();
                _socket.SendTimeout = timeout;
                _socket.Send(data);
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Waits up to timeout ms for data; each byte becomes the char with the same code (0-255).
        /// Empty on timeout.
        /// </summary>
        protected override string ActuallyRead(int timeout)
        {
            byte[] data = ActuallyReadBinary(timeout);
            if (data == null)
            {
                return string.Empty;
            }
            return StringHelper.ToString(data);
        }

        /// <summary>
        /// Waits up to timeout ms for data and returns what arrived; null on timeout, error or a
        /// closed connection.
        /// </summary>
        protected override byte[] ActuallyReadBinary(int timeout)
        {
            try
            {
                if (_socket == null || !_socket.Poll(TimeSpan.FromMilliseconds(Math.Max(timeout, 0)), SelectMode.SelectRead))
                {
                    return null;
                }
                byte[] buffer = new byte[READ_CHUNK];
                int count = _socket.Receive(buffer);
                if (count <= 0)
                {
                    return null;
                }
                byte[] data = new byte[count];
                Array.Copy(buffer, data, count);
                return data;
            }
            catch
            {
                return null;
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
            byte[] buffer = new byte[READ_CHUNK];
            while (_socket.Available > 0)
            {
                _socket.Receive(buffer);
            }
        }

        #endregion
    }
}
