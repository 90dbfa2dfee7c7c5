// Stand-in drive (stubs/DriveSimulator): the drive's UDP link at DRIVE_ADDRESS:DRIVE_PORT.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DriveSimulator
{
    /// <summary>
    /// Commands arrive in datagrams (command + CR); each reply goes back in one datagram to the
    /// sender's address and port. Every sender endpoint has its own input buffer.
    /// </summary>
    public class UdpLink : IDriveLink
    {
        #region Fields

        private readonly DriveInterpreter _interpreter;
        private readonly SimulatorSettings _settings;
        private readonly Dictionary<EndPoint, CommandStream> _streams = new Dictionary<EndPoint, CommandStream>();
        private Socket _socket;
        private Thread _thread;

        #endregion

        #region Constructors

        public UdpLink(DriveInterpreter interpreter, SimulatorSettings settings)
        {
            _interpreter = interpreter;
            _settings = settings;
        }

        #endregion

        #region Functions

        public string Start()
        {
            var endPoint = new IPEndPoint(IPAddress.Parse(_settings.Address), _settings.Port);
            _socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            _socket.Bind(endPoint);
            _thread = new Thread(Run) { IsBackground = true, Name = "UDP link" };
            _thread.Start();
            return "UDP " + endPoint;
        }

        public void Dispose()
        {
            if (_socket != null)
            {
                _socket.Close();
            }
        }

        private void Run()
        {
            var buffer = new byte[65536];
            while (true)
            {
                EndPoint remote = new IPEndPoint(_socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int count;
                try
                {
                    count = _socket.ReceiveFrom(buffer, ref remote);
                }
                catch (SocketException ex)
                {
                    // A port-unreachable from an earlier reply is not fatal.
                    if (ex.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        continue;
                    }
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                CommandStream stream;
                if (!_streams.TryGetValue(remote, out stream))
                {
                    stream = new CommandStream(_interpreter);
                    _streams[remote] = stream;
                }
                var reply = stream.Feed(buffer, count);
                if (reply.Length > 0)
                {
                    try
                    {
                        _socket.SendTo(reply, remote);
                    }
                    catch (SocketException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                }
            }
        }

        #endregion
    }
}
