using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DraleLix.Drive.EASComponents;
using DriveSimulator;
using Xunit;

// Several tests change the process's current folder or environment (the compiler, the serial
// links, the device table), so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriveTests
{
    /// <summary>
    /// The stand-in drive from stubs/DriveSimulator, started in this process on a free loopback
    /// port with its UDP and TCP links and every other part it starts (not the serial ports or the
    /// CAN node), as `stubs/with-drive` starts it.
    /// </summary>
    public sealed class StandInDrive : IDisposable
    {
        private readonly List<IDriveLink> _links = new List<IDriveLink>();

        public StandInDrive(string hardware = "Gold")
        {
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Port = (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            SimulatorSettings settings = new SimulatorSettings(new[] { "--DRIVE_PORT=" + Port, "--DRIVE_HARDWARE=" + hardware });
            Interpreter = new DriveInterpreter(settings.Hardware, Path.Combine(AppContext.BaseDirectory, "Personality.xml"));
            foreach (IDriveLink link in new IDriveLink[] { new BulkAndMemoryCommands(Interpreter), new DownloadReceiver(Interpreter),
                new TcpLink(Interpreter, settings), new UdpLink(Interpreter, settings) })
            {
                _links.Add(link);
                link.Start();
            }
        }

        public ushort Port { get; private set; }

        public DriveInterpreter Interpreter { get; private set; }

        /// <summary>
        /// A connected DriveCommunication over UDP (or TCP), made by the factory as the programs make it.
        /// </summary>
        public IDriveCommunication Connect(bool tcp = false)
        {
            IDriveCommunicationInfo info = tcp
                ? DriveCommunicationFactory.CreateTCPCommunicationInfo(IPAddress.Loopback, IPAddress.Loopback, Port)
                : DriveCommunicationFactory.CreateUDPCommunicationInfo(IPAddress.Loopback, IPAddress.Loopback, Port);
            IDriveCommunication communication = DriveCommunicationFactory.CreateCommunication(info);
            IDriveErrorObject error;
            if (!communication.Connect(out error))
            {
                throw new InvalidOperationException(error.ToString());
            }
            return communication;
        }

        public void Dispose()
        {
            foreach (IDriveLink link in _links)
            {
                link.Dispose();
            }
        }
    }
}
