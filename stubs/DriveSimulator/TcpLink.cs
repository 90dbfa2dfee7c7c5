// Stand-in drive (stubs/DriveSimulator): the drive's TCP link at DRIVE_ADDRESS:DRIVE_PORT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DriveSimulator
{
    /// <summary>
    /// Accepts any number of connections; on each, commands (command + CR) are answered in order
    /// on the same stream.
    /// </summary>
    public class TcpLink : IDriveLink
    {
        #region Fields

        private readonly DriveInterpreter _interpreter;
        private readonly SimulatorSettings _settings;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;

        #endregion

        #region Constructors

        public TcpLink(DriveInterpreter interpreter, SimulatorSettings settings)
        {
            _interpreter = interpreter;
            _settings = settings;
        }

        #endregion

        #region Functions

        public string Start()
        {
            var endPoint = new IPEndPoint(IPAddress.Parse(_settings.Address), _settings.Port);
            _listener = new TcpListener(endPoint);
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "TCP link" }.Start();
            return "TCP " + endPoint;
        }

        public void Dispose()
        {
            if (_listener != null)
            {
                _listener.Stop();
            }
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    client.Close();
                }
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                client.NoDelay = true;
                lock (_clients)
                {
                    _clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "TCP client" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            var stream = new CommandStream(_interpreter);
            var buffer = new byte[8192];
            try
            {
                var network = client.GetStream();
                while (true)
                {
                    var count = network.Read(buffer, 0, buffer.Length);
                    if (count <= 0)
                    {
                        break;
                    }
                    var reply = stream.Feed(buffer, count);
                    if (reply.Length > 0)
                    {
                        network.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (_clients)
            {
                _clients.Remove(client);
            }
            client.Close();
        }

        #endregion
    }
}
