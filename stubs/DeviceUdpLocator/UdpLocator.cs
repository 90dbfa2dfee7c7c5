// Stand-in for the DeviceUdpLocator library's UdpLocator (finds drives on the network over UDP).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DeviceUdpLocator
{
    /// <summary>
    /// Finds drives by sending them a plain command over UDP.
    /// </summary>
    public static class UdpLocator
    {
        /// <summary>
        /// Environment variable with the addresses to probe: a comma list of address[:port].
        /// </summary>
        private const string TargetsVariable = "DRIVE_LOCATOR_TARGETS";

        private const string DefaultTargets = "127.0.0.1:5001";
        private const int DefaultPort = 5001;

        /// <summary>
        /// The probe: the serial-number query, framed like any drive command.
        /// </summary>
        private const string ProbeCommand = "SN[4]";

        /// <summary>
        /// Sends SN[4]+CR as one datagram to each target of DRIVE_LOCATOR_TARGETS (default
        /// 127.0.0.1:5001) and collects the replies until timeoutMs has passed. Each reply
        /// "SN[4]\r&lt;id&gt;;" gives one drive: DeviceId = the value, DeviceIpAddress = the replying
        /// address, NicIpAddress = the local address used to reach it. Never throws; an empty
        /// list means no drive answered.
        /// </summary>
        public static List<IpAddressIdentity> LocateGoldDrives(int timeoutMs)
        {
            var found = new List<IpAddressIdentity>();
            var probes = new List<Socket>();
            try
            {
                byte[] probe = Encoding.ASCII.GetBytes(ProbeCommand + "\r");
                foreach (IPEndPoint target in GetTargets())
                {
                    try
                    {
                        var socket = new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                        socket.Connect(target);
                        socket.Send(probe);
                        probes.Add(socket);
                    }
                    catch (SocketException)
                    {
                    }
                }

                var stopwatch = Stopwatch.StartNew();
                var buffer = new byte[65536];
                while (probes.Count > 0)
                {
                    long left = timeoutMs - stopwatch.ElapsedMilliseconds;
                    if (left <= 0)
                    {
                        break;
                    }

                    var readable = new List<Socket>(probes);
                    Socket.Select(readable, null, null, (int)Math.Min(left * 1000, int.MaxValue));
                    foreach (Socket socket in readable)
                    {
                        try
                        {
                            int count = socket.Receive(buffer);
                            string id = ParseReply(Encoding.Latin1.GetString(buffer, 0, count));
                            var remote = (IPEndPoint)socket.RemoteEndPoint;
                            if (id != null)
                            {
                                found.Add(new IpAddressIdentity
                                {
                                    DeviceId = id,
                                    DeviceIpAddress = remote.Address,
                                    NicIpAddress = ((IPEndPoint)socket.LocalEndPoint).Address
                                });
                            }
                        }
                        catch (SocketException)
                        {
                            // nothing listens there ("connection refused"): stop waiting on it
                            probes.Remove(socket);
                            socket.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                foreach (Socket socket in probes)
                {
                    socket.Close();
                }
            }
            return found;
        }

        /// <summary>
        /// The value between the echo + CR and the ';', or null when the reply has no such form.
        /// </summary>
        private static string ParseReply(string reply)
        {
            int start = reply.IndexOf('\r');
            int end = reply.IndexOf(';');
            if (start < 0 || end <= start)
            {
                return null;
            }
            string id = reply.Substring(start + 1, end - start - 1).Trim();
            // an error reply ("<code>?;") names no drive
            if (id.Length == 0 || id.EndsWith("?", StringComparison.Ordinal))
            {
                return null;
            }
            return id;
        }

        /// <summary>
        /// The probe addresses from DRIVE_LOCATOR_TARGETS; entries that do not parse are skipped.
        /// </summary>
        private static List<IPEndPoint> GetTargets()
        {
            string setting = Environment.GetEnvironmentVariable(TargetsVariable);
            if (string.IsNullOrWhiteSpace(setting))
            {
                setting = DefaultTargets;
            }

            var targets = new List<IPEndPoint>();
            foreach (string entry in setting.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                IPEndPoint endPoint;
                if (IPEndPoint.TryParse(entry.Trim(), out endPoint))
                {
                    // an address without a port parses with port 0
                    if (endPoint.Port == 0)
                    {
                        endPoint.Port = DefaultPort;
                    }
                    targets.Add(endPoint);
                }
            }
            return targets;
        }
    }
}
