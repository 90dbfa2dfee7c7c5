// Stand-in for Kvaser's canlib .NET wrapper (canlibCLSNET.Canlib): only the calls the library's Kvaser bus makes; frames travel as UDP datagrams on loopback to the stand-in drive.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace canlibCLSNET
{
    /// <summary>
    /// Channel handles map to UDP sockets. Each frame written is one datagram to
    /// 127.0.0.1:(DRIVE_PORT+1) (default 5002): 4 bytes COB-ID little-endian, 1 byte DLC, 8 data
    /// bytes. Datagrams coming back in the same format are the received frames.
    /// </summary>
    public class Canlib
    {
        #region Constants

        /// <summary>
        /// Status codes.
        /// </summary>
        public enum canStatus
        {
            canOK = 0,
            canERR_PARAM = -1,
            canERR_NOMSG = -2,
            canERR_NOTFOUND = -3,
            canERR_INVHANDLE = -10
        }

        public const int canBITRATE_1M = -1;
        public const int canBITRATE_500K = -2;
        public const int canBITRATE_250K = -3;
        public const int canBITRATE_125K = -4;
        public const int canBITRATE_100K = -5;
        public const int canBITRATE_62K = -6;
        public const int canBITRATE_50K = -7;
        public const int canBITRATE_83K = -8;
        public const int canBITRATE_10K = -9;

        public const int canMSG_STD = 0x0002;
        public const int canMSG_ERROR_FRAME = 0x0020;

        public const int canOPEN_ACCEPT_VIRTUAL = 0x0020;

        #endregion

        private class Channel
        {
            public UdpClient Socket;
            public IPEndPoint Target;
        }

        private static readonly Dictionary<int, Channel> _channels = new Dictionary<int, Channel>();
        private static int _nextHandle;

        private static IPEndPoint GetTarget()
        {
            int port = 5001;
            string text = Environment.GetEnvironmentVariable("DRIVE_PORT");
            int parsed;
            if (!string.IsNullOrEmpty(text) && int.TryParse(text, out parsed)) port = parsed;
            return new IPEndPoint(IPAddress.Loopback, port + 1);
        }

        private static Channel Get(int handle)
        {
            lock (_channels)
            {
                Channel ch;
                return _channels.TryGetValue(handle, out ch) ? ch : null;
            }
        }

        /// <summary>
        /// Initializes the library.
        /// </summary>
        public static void canInitializeLibrary()
        {
        }

        /// <summary>
        /// Opens a channel; returns a handle (>= 0) or an error status.
        /// </summary>
        public static int canOpenChannel(int channel, int flags)
        {
            if (channel < 0) return (int)canStatus.canERR_NOTFOUND;
            Channel ch = new Channel();
            ch.Socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            ch.Target = GetTarget();
            lock (_channels)
            {
                int handle = _nextHandle++;
                _channels.Add(handle, ch);
                return handle;
            }
        }

        /// <summary>
        /// Sets the bit rate (a canBITRATE_ constant); the timing values are ignored.
        /// </summary>
        public static canStatus canSetBusParams(int handle, int freq, int tseg1, int tseg2, int sjw, int noSamp, int syncmode)
        {
            if (Get(handle) == null) return canStatus.canERR_INVHANDLE;
            return freq <= canBITRATE_1M && freq >= canBITRATE_10K ? canStatus.canOK : canStatus.canERR_PARAM;
        }

        /// <summary>
        /// Goes bus on.
        /// </summary>
        public static canStatus canBusOn(int handle)
        {
            return Get(handle) == null ? canStatus.canERR_INVHANDLE : canStatus.canOK;
        }

        /// <summary>
        /// Goes bus off.
        /// </summary>
        public static canStatus canBusOff(int handle)
        {
            return Get(handle) == null ? canStatus.canERR_INVHANDLE : canStatus.canOK;
        }

        /// <summary>
        /// Closes the channel.
        /// </summary>
        public static canStatus canClose(int handle)
        {
            Channel ch;
            lock (_channels)
            {
                if (!_channels.TryGetValue(handle, out ch)) return canStatus.canERR_INVHANDLE;
                _channels.Remove(handle);
            }
            ch.Socket.Close();
            return canStatus.canOK;
        }

        /// <summary>
        /// Sends one frame.
        /// </summary>
        public static canStatus canWrite(int handle, int id, byte[] msg, int dlc, int flag)
        {
            Channel ch = Get(handle);
            if (ch == null) return canStatus.canERR_INVHANDLE;
            if (dlc < 0 || dlc > 8) return canStatus.canERR_PARAM;

            byte[] datagram = new byte[13];
            BitConverter.GetBytes(id).CopyTo(datagram, 0);
            datagram[4] = (byte)dlc;
            if (msg != null) Array.Copy(msg, 0, datagram, 5, Math.Min(dlc, msg.Length));
            try
            {
                ch.Socket.Send(datagram, datagram.Length, ch.Target);
            }
            catch (SocketException)
            {
                return canStatus.canERR_PARAM;
            }
            return canStatus.canOK;
        }

        /// <summary>
        /// Waits up to timeout ms for a frame; canERR_NOMSG when none came.
        /// </summary>
        public static canStatus canReadWait(int handle, out int id, byte[] msg, out int dlc, out int flag, out long time, long timeout)
        {
            id = 0;
            dlc = 0;
            flag = 0;
            time = 0;
            Channel ch = Get(handle);
            if (ch == null) return canStatus.canERR_INVHANDLE;

            try
            {
                ch.Socket.Client.ReceiveTimeout = (int)Math.Max(1, timeout);
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] datagram = ch.Socket.Receive(ref from);
                if (datagram.Length < 5) return canStatus.canERR_NOMSG;
                id = BitConverter.ToInt32(datagram, 0);
                dlc = Math.Min((int)datagram[4], 8);
                int count = Math.Min(Math.Min(dlc, datagram.Length - 5), msg.Length);
                Array.Copy(datagram, 5, msg, 0, count);
                flag = canMSG_STD;
                time = Environment.TickCount64;
                return canStatus.canOK;
            }
            catch (SocketException)
            {
                return canStatus.canERR_NOMSG;
            }
            catch (ObjectDisposedException)
            {
                return canStatus.canERR_INVHANDLE;
            }
        }
    }
}
