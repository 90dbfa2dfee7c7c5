using System;
using System.Net;
using System.Net.Sockets;
using DraleLix.Drive.EASComponents.Utils;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// UDP transport: each command goes out as one datagram, and replies are read datagram by
    /// datagram until IPCom finds the ';'. TCPCom reuses the sending and reading over its stream.
    /// </summary>
    internal class UDPCom : IPCom
    {
        #region Fields

        /// <summary>
        /// Largest datagram the drive can send, and the most read from a stream at once.
        /// </summary>
        protected const int MAX_DATAGRAM = 65536;

        protected Socket _socket;

        #endregion

        #region IPCom Members

        /// <summary>
        /// Binds to HostAddress (or any local address) on a free port and connects the socket to
        /// the drive, so only the drive's datagrams are received. Nothing is sent to the drive.
        /// </summary>
        protected override bool SocketConnet(IPAddress addr, IPAddress localAddr, ushort port)
        {
            try
            {
                CreateSocket(addr, localAddr, SocketType.Dgram, ProtocolType.Udp);
                _socket.Connect(new IPEndPoint(addr, port));
                return true;
            }
            catch
            {
                InternalDisconnect();
                return false;
            }
        }

        /// <summary>
        /// Creates _socket for the drive's address family and binds it to HostAddress (or any
        /// local address) on a free port.
        /// </summary>
        protected void CreateSocket(IPAddress addr, IPAddress localAddr, SocketType socketType, ProtocolType protocolType)
        {
            _socket = new Socket(addr.AddressFamily, socketType, protocolType);
            _socket.Bind(new IPEndPoint(localAddr ?? (addr.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any), 0));
        }

        protected override void InternalDisconnect()
        {
            if (_socket != null)
            {
                _socket.Close();
                _socket = null;
            }
        }

        /// <summary>
        /// Drops any late reply first, so it is not read as the answer to this data, then sends
        /// the bytes unchanged as one datagram.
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
        /// Waits up to timeout ms for one datagram; each byte becomes the char with the same
        /// code (0-255), so drive error codes above 0x7F survive. Empty on timeout.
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
        /// Waits up to timeout ms for one datagram (or what a stream holds) and returns its bytes;
        /// null on timeout, error or a closed connection.
        /// </summary>
        protected override byte[] ActuallyReadBinary(int timeout)
        {
            try
            {
                if (_socket == null || !_socket.Poll(TimeSpan.FromMilliseconds(Math.Max(timeout, 0)), SelectMode.SelectRead))
                {
                    return null;
                }
                byte[] buffer = new byte[MAX_DATAGRAM];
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
                // e.g. "connection refused" when no drive listens on the port
                return null;
            }
        }

        /// <summary>
        /// Reads and drops every datagram already waiting.
        /// </summary>
        protected override void ClearSocketBuffer()
        {
            if (_socket == null)
            {
                return;
            }
            byte[] buffer = new byte[MAX_DATAGRAM];
            while (_socket.Poll(0, SelectMode.SelectRead))
            {
                try
                {
                    _socket.Receive(buffer);
                }
                catch (SocketException)
                {
                    // a pending "connection refused" is reported once and then cleared
                }
            }
        }

        #endregion
    }
}
