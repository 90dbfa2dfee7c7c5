using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DraleLix.Drive.EASComponents;
using DraleLix.Drive.EASComponents.Locator;
using DraleLix.Drive.EASComponents.ProductInfo;
using DraleLix.Drive.EASComponents.StatusRegister;
using Xunit;

namespace DriveTests
{
    /// <summary>
    /// The links, the reply rules, product info, the status register (006) and the locator (007).
    /// </summary>
    public class CommunicationTests
    {
        #region Jobs

        /// <summary>
        /// Job 9: the same commands over TCP give the same replies (values and errors) as over UDP.
        /// </summary>
        [Fact]
        public void TcpLinkGivesTheSameRepliesAsUdp()
        {
            string[] commands = { "VR", "MO=1", "MO", "TS", "sr", "SN[4]", "QQ", "MO=0", "MO" };
            using (StandInDrive drive = new StandInDrive())
            {
                List<string> udp = SendAll(drive.Connect(), commands);
                IDriveCommunicationInfo info = DriveCommunicationFactory.CreateTCPCommunicationInfo(IPAddress.Loopback, IPAddress.Loopback, drive.Port);
                IDriveCommunication tcp = DriveCommunicationFactory.CreateCommunication(info);
                IDriveErrorObject error;
                Assert.True(tcp.Connect(out error));
                List<string> tcpReplies = SendAll(tcp, commands);

                Assert.Equal(udp, tcpReplies);
                Assert.Equal("ok 1", udp[2]);
                Assert.Equal("Drive error 21: Unknown Drive Error", udp[6]);
            }
        }

        /// <summary>
        /// Two link settings with the same addresses, held in separate instances, compare equal.
        /// </summary>
        [Fact]
        public void IPInfosWithEqualAddressesCompareEqual()
        {
            IComparable first = (IComparable)DriveCommunicationFactory.CreateTCPCommunicationInfo(IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.1"), 5001).IPCommInfo;

            Assert.Equal(0, first.CompareTo(DriveCommunicationFactory.CreateTCPCommunicationInfo(IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.1"), 5001).IPCommInfo));
        }

        /// <summary>
        /// Job 5 as 006 joins it: sr, the decoder chosen from ProductInfo, AnalyzeRegister; the
        /// servo field follows MO.
        /// </summary>
        [Fact]
        public void StatusRegisterAsProgram006ReadsItFollowsMotorOn()
        {
            using (StandInDrive drive = new StandInDrive("Titan"))
            {
                IDriveCommunication communication = drive.Connect();
                Assert.Equal(DriveHardwareType.Titan, communication.ProductInfo.HardwareType);
                foreach (bool motorOn in new[] { true, false })
                {
                    string response;
                    IDriveErrorObject error;
                    Assert.True(communication.SendCommandAnalizeError(motorOn ? "MO=1" : "MO=0", out response, out error, 500));
                    Assert.True(communication.SendCommandAnalizeError("sr", out response, out error, 2000));
                    IStatusRegister statusRegister = StatusRegisterFactory.CreateStatusRegister(communication.ProductInfo);
                    Assert.True(statusRegister.AnalyzeRegister(response));
                    Assert.Equal(motorOn, statusRegister.IsServoEnabled);
                    Assert.Equal(RecorderStatus.Idle, statusRegister.RecorderStatus);
                }
            }
        }

        /// <summary>
        /// Job 6: DriveLocator finds the drive over UDP (through the locator at the drive's port)
        /// and the serial devices of the device table; nothing once both are gone.
        /// </summary>
        [Fact]
        public void LocatorFindsTheDriveAndTheSerialDevices()
        {
            string oldTargets = Environment.GetEnvironmentVariable("DRIVE_LOCATOR_TARGETS");
            try
            {
                using (StandInDrive drive = new StandInDrive())
                {
                    Environment.SetEnvironmentVariable("DRIVE_LOCATOR_TARGETS", "127.0.0.1:" + drive.Port);
                    KeyValuePair<string, IDriveCommunicationInfo> found = Assert.Single(DriveLocator.GetUDPDevices());
                    Assert.Equal(drive.Interpreter.Execute("SN[4]").Split('\r')[1].TrimEnd(';'), found.Key);
                    Assert.Equal(IPAddress.Loopback, found.Value.IPCommInfo.Address);
                    Assert.Equal(IPAddress.Loopback, found.Value.IPCommInfo.HostAddress);
                }
                Assert.Empty(DriveLocator.GetUDPDevices());

                // Manufacturer must match exactly (case too) for USB; any other "COM" device is RS232.
                File.WriteAllLines("PnPDevices.txt", new[]
                {
                    "USB Serial Device (COM7)\tGALLEREX LTD.",
                    "Communications Port (COM8)\t(Standard port types)",
                    "USB Serial Device (COM9)\tgallerex ltd.",
                    "HID Keyboard Device\t(Standard keyboards)"
                });
                IDriveCommunicationInfo usb = Assert.Single(DriveLocator.GetUSBDevices());
                Assert.Equal("COM7", usb.SerialCommInfo.ComPort);
                IList<IDriveCommunicationInfo> rs232 = DriveLocator.GetRS232Devices();
                Assert.Equal(new[] { "COM8 , 115200", "COM9 , 115200" },
                    rs232.Select(i => i.SerialCommInfo.ComPort + " , " + i.SerialCommInfo.Baudrate));
                File.Delete("PnPDevices.txt");
                Assert.Empty(DriveLocator.GetUSBDevices());
                Assert.Empty(DriveLocator.GetRS232Devices());
            }
            finally
            {
                File.Delete("PnPDevices.txt");
                Environment.SetEnvironmentVariable("DRIVE_LOCATOR_TARGETS", oldTargets);
            }
        }

        #endregion

        #region Reply rules

        /// <summary>
        /// The reply rules every job rests on: echo and ';' stripped (also across datagrams, and
        /// anything after the first ';' dropped), a drive error as the code byte before '?' with
        /// the personality's text or "Unknown Drive Error", no reply as a timeout, an empty command
        /// refused.
        /// </summary>
        [Theory]
        [InlineData("sr", new[] { "sr\r196608;" }, "ok 196608")]
        [InlineData("VR", new[] { "VR\r", "Sim 1.0;" }, "ok Sim 1.0")]
        [InlineData("PX", new[] { "PX\r-5;PX\r7;" }, "ok -5")]
        [InlineData("QQ", new[] { "QQ\r\x15?;" }, "Drive error 21: Bad command")]
        [InlineData("QQ", new[] { "QQ\r\xB5?;" }, "Drive error 181: Unknown Drive Error")]
        [InlineData("NOREPLY", new string[0], "Library Error: Connection Timeout error")]
        [InlineData("", new string[0], "Library Error: Empty command sent")]
        public void RepliesAreReadByTheProtocolRules(string command, string[] datagrams, string expected)
        {
            using (RawUdpDrive raw = new RawUdpDrive())
            {
                raw.Replies[command] = datagrams;
                IDriveCommunication communication = raw.Connect();
                IDriveErrorObject error;
                Assert.True(communication.CreatePersonalityModel(Path.Combine(AppContext.BaseDirectory, "Personality.xml"), out error));

                string result = SendAll(communication, new[] { command }, 200)[0];

                Assert.Equal(expected, result);
            }
        }

        /// <summary>
        /// A reply that comes after its command timed out is dropped, not read as the answer to
        /// the next command.
        /// </summary>
        [Fact]
        public void LateReplyIsNotTakenForTheNextAnswer()
        {
            using (RawUdpDrive raw = new RawUdpDrive())
            {
                raw.Replies["PX"] = new[] { "PX\r99;" };
                raw.Replies["sr"] = new[] { "sr\r5;" };
                raw.DelayMs["PX"] = 400;
                IDriveCommunication communication = raw.Connect();

                Assert.Equal("Library Error: Connection Timeout error", SendAll(communication, new[] { "PX" }, 100)[0]);
                Thread.Sleep(600);
                Assert.Equal("ok 5", SendAll(communication, new[] { "sr" }, 500)[0]);
            }
        }

        #endregion

        #region Product info and status register

        /// <summary>
        /// The VR value decides the product info: the family word (any case; else Gold and an
        /// error flag), the word Boot, and Gold defaults when VR fails.
        /// </summary>
        [Theory]
        [InlineData("VR\rGold 01.01.16.00;", DriveHardwareType.Gold, false, ProductInfoLoadErrors.None)]
        [InlineData("VR\rtitan 01.01.16.00;", DriveHardwareType.Titan, false, ProductInfoLoadErrors.None)]
        [InlineData("VR\rSimplIQ 01.01.16.00 Boot;", DriveHardwareType.SimplIQ, true, ProductInfoLoadErrors.None)]
        [InlineData("VR\rSim 1.0;", DriveHardwareType.Gold, false, ProductInfoLoadErrors.UnknownHardwareType)]
        [InlineData("VR\r\x15?;", DriveHardwareType.Gold, false, ProductInfoLoadErrors.VersionNotRead)]
        public void ProductInfoComesFromTheVersionReply(string reply, DriveHardwareType hardware, bool boot, ProductInfoLoadErrors expectedErrors)
        {
            using (RawUdpDrive raw = new RawUdpDrive())
            {
                raw.Replies["VR"] = new[] { reply };
                ProductInfoLoadErrors errors;

                IDriveProductInfo info = ProductinfoLoader.GetProductInfo(raw.Connect(), out errors);

                Assert.Equal(hardware, info.HardwareType);
                Assert.Equal(boot, info.BootMode);
                Assert.Equal(expectedErrors, errors);
            }
        }

        /// <summary>
        /// The register bits: fault and fault code, servo, user program, motion, and the recorder
        /// state from bits 16-17 as DriveRecording reads them; a value that is not a number is
        /// refused.
        /// </summary>
        [Theory]
        [InlineData("4127", true, "True 7 True True Idle False")]
        [InlineData("65536", true, "False 0 False False WatingForTrigger False")]
        [InlineData("196608", true, "False 0 False False Active False")]
        [InlineData("131072", true, "False 0 False False Finished False")]
        [InlineData("-2147221504", true, "False 0 False False Idle True")]
        [InlineData("12x", false, "False 0 False False Idle False")]
        public void StatusRegisterBitsAreDecoded(string value, bool ok, string fields)
        {
            DriveStatusRegister register = (DriveStatusRegister)StatusRegisterFactory.CreateStatusRegister(new DriveProductInfo(DriveHardwareType.SimplIQ, false));

            Assert.Equal(ok, register.AnalyzeRegister(value));

            Assert.Equal(fields, string.Join(" ", register.IsDriveFault, register.FaultCode, register.IsServoEnabled,
                register.IsUserProgramRunning, register.RecorderStatus, register.IsMotionInProgress));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Sends each command as 008 does and gives "ok value" or the printed error.
        /// </summary>
        private static List<string> SendAll(IDriveCommunication communication, string[] commands, int timeout = 500)
        {
            List<string> results = new List<string>();
            foreach (string command in commands)
            {
                string response;
                IDriveErrorObject error;
                results.Add(communication.SendCommandAnalizeError(command, out response, out error, timeout)
                    ? "ok " + response
                    : error.ToString());
            }
            return results;
        }

        /// <summary>
        /// A UDP peer on loopback that answers each command (text before CR) with the datagrams
        /// set for it, each char as one byte, after an optional delay; no entry, no answer.
        /// </summary>
        internal sealed class RawUdpDrive : IDisposable
        {
            private readonly Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            private readonly Thread _thread;
            private volatile bool _stop;

            public RawUdpDrive(int port = 0)
            {
                _socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
                _socket.ReceiveTimeout = 50;
                _thread = new Thread(Serve) { IsBackground = true };
                _thread.Start();
            }

            public Dictionary<string, string[]> Replies { get; } = new Dictionary<string, string[]>();

            public Dictionary<string, int> DelayMs { get; } = new Dictionary<string, int>();

            public IDriveCommunication Connect()
            {
                ushort port = (ushort)((IPEndPoint)_socket.LocalEndPoint).Port;
                IDriveCommunication communication = DriveCommunicationFactory.CreateCommunication(
                    DriveCommunicationFactory.CreateUDPCommunicationInfo(IPAddress.Loopback, IPAddress.Loopback, port));
                IDriveErrorObject error;
                Assert.True(communication.Connect(out error));
                return communication;
            }

            private void Serve()
            {
                byte[] buffer = new byte[65536];
                while (!_stop)
                {
                    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    int count;
                    try
                    {
                        count = _socket.ReceiveFrom(buffer, ref sender);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    string command = Encoding.Latin1.GetString(buffer, 0, count).TrimEnd('\r');
                    string[] datagrams;
                    if (!Replies.TryGetValue(command, out datagrams))
                    {
                        continue;
                    }
                    int delay;
                    if (DelayMs.TryGetValue(command, out delay))
                    {
                        Thread.Sleep(delay);
                    }
                    foreach (string datagram in datagrams)
                    {
                        _socket.SendTo(Encoding.Latin1.GetBytes(datagram), sender);
                        Thread.Sleep(5);
                    }
                }
            }

            public void Dispose()
            {
                _stop = true;
                _thread.Join();
                _socket.Close();
            }
        }

        #endregion
    }
}
