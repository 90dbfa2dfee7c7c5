using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using DraleLix.Drive.EASComponents;
using DraleLix.Drive.EASComponents.DriveCAN;
using DriveSimulator;
using Xunit;

namespace DriveTests
{
    /// <summary>
    /// Starts the stand-in drive's interpreter and its CAN node in this process, listening where
    /// the stand-in CAN libraries send (127.0.0.1:DRIVE_PORT+1). DRIVE_PORT is set so that
    /// DRIVE_PORT+1 is a free port, and restored afterwards.
    /// </summary>
    public class CanDriveFixture : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can put DRIVE_PORT back; when it was unset this is null, and restoring
        /// null removes the variable again.
        /// </summary>
        private readonly string _oldPort = Environment.GetEnvironmentVariable("DRIVE_PORT");

        public CanDriveFixture()
        {
            int canPort;
            // Binding port 0 makes the system pick a free loopback UDP port; the probe is disposed
            // before CanNode binds that same port.
            using (System.Net.Sockets.UdpClient probe = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                canPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            Environment.SetEnvironmentVariable("DRIVE_PORT", (canPort - 1).ToString());
            Settings = new SimulatorSettings(new string[0]);
            // The product name and the Personality.xml next to the test binaries set what
            // RunCommands expects from VR and ProductInfo.
            Interpreter = new DriveInterpreter("Gold", Path.Combine(AppContext.BaseDirectory, "Personality.xml"));
            Node = new CanNode(Interpreter, Settings);
            // The fixture is shared by every test in CanDriveTests, so values set by one test stay
            // in the interpreter for the next.
            Node.Start();
        }

        public SimulatorSettings Settings { get; private set; }

        public DriveInterpreter Interpreter { get; private set; }

        public CanNode Node { get; private set; }

        public void Dispose()
        {
            // The node is disposed before DRIVE_PORT is restored.
            Node.Dispose();
            Environment.SetEnvironmentVariable("DRIVE_PORT", _oldPort);
        }
    }

    /// <summary>
    /// Job 10 (and the Kvaser link of job 4): commands travel to the stand-in drive as CANopen
    /// frames and come back as on the text links.
    /// </summary>
    public class CanDriveTests : IClassFixture<CanDriveFixture>
    {
        private readonly CanDriveFixture _drive;

        public CanDriveTests(CanDriveFixture drive)
        {
            _drive = drive;
        }

        /// <summary>
        /// Fails the test when the command is refused, with the command and the drive's error code
        /// in the message; on success returns the response the communication layer gives back.
        /// </summary>
        private static string Send(IDriveCommunication com, string command)
        {
            string response;
            IDriveErrorObject error;
            Assert.True(com.SendCommandAnalizeError(command, out response, out error, 2000),
                command + ": " + (error == null ? "" : error.ErrorCode + " " + error.LibraryErrorDescription));
            return response;
        }

        /// <summary>
        /// Connects, runs the same checks on whichever transport com uses, and disconnects in
        /// finally so that a failed assertion still releases the link.
        /// </summary>
        private static void RunCommands(IDriveCommunication com)
        {
            IDriveErrorObject error;
            Assert.True(com.Connect(out error));
            try
            {
                // PDO2 commands
                Assert.Equal("", Send(com, "MO=1"));
                Assert.Equal("1", Send(com, "MO"));
                Assert.Equal("", Send(com, "KP[1]=1.5"));
                Assert.Equal("1.5", Send(com, "KP[1]"));
                // SDO upload of the version text (segmented)
                Assert.Equal("Gold 01.01.16.00", Send(com, "VR"));
                // OS interpreter (a value with an exponent)
                Assert.Equal("", Send(com, "AC=1e7"));
                // The value sent with an exponent reads back as plain integer text.
                Assert.Equal("10000000", Send(com, "AC"));
                Assert.Equal(DriveHardwareType.Gold, com.ProductInfo.HardwareType);

                // A drive error comes back with its code, on PDO2 and on the OS interpreter.
                string response;
                // An unknown mnemonic fails the call and reports ErrorBadCommand in
                // error.ErrorCode.
                Assert.False(com.SendCommandAnalizeError("XY", out response, out error, 2000));
                Assert.Equal(DriveInterpreter.ErrorBadCommand, error.ErrorCode);
                // A fractional value for MO is refused with ErrorBadValue.
                Assert.False(com.SendCommandAnalizeError("MO=1.5", out response, out error, 2000));
                Assert.Equal(DriveInterpreter.ErrorBadValue, error.ErrorCode);
                // Resets MO to 0, because the fixture's interpreter is shared with the other
                // tests.
                Send(com, "MO=0");
            }
            finally
            {
                com.Disconnect();
            }
        }

        [Fact]
        public void Gmas_CommandsAnswerThroughCANBusGMAS()
        {
            // Axis name "a01" maps to CAN node 1 through MMCSingleAxis's name rule.
            IDriveCommunicationInfo info = DriveCommunicationFactory.CreateCANGMASCommunicationInfo(IPAddress.Loopback, IPAddress.Loopback, "a01", CANNodeType.DS402);
            IDriveCommunication com = DriveCommunicationFactory.CreateCommunication(info);
            Assert.IsType<DriveCANCommunication>(com);
            RunCommands(com);
        }

        [Fact]
        public void Gmas_AxisAddedBeforeConnectSendsAfterConnect()
        {
            IDriveCommunicationInfo info = DriveCommunicationFactory.CreateCANGMASCommunicationInfo(IPAddress.Loopback, IPAddress.Loopback, "a01", CANNodeType.DS402);
            // The drive is added to the bus before Connect. The test checks that its frames still
            // get through once the connection handle is online.
            CANBusGMAS bus = new CANBusGMAS(info.CANNodeInfo);
            CANDriveBase drive = new CANDriveBase(1, bus, "a01");
            bus.AddDevice(drive);
            Assert.True(bus.Connect(1000));

            string response;
            Assert.True(drive.SendCommand("MO", out response, 2000));
        }

        [Fact]
        public void Kvaser_CommandsAnswerThroughCanlib()
        {
            IDriveCommunicationInfo info = DriveCommunicationFactory.CreateCANKvaserCommunicationInfo("500K", 0, 1, CANNodeType.DS402);
            IDriveCommunication com = DriveCommunicationFactory.CreateCommunication(info);
            RunCommands(com);
        }

        [Fact]
        public void Gmas_RecordingUploadsBySegmentedSdo()
        {
            IDriveCommunicationInfo info = DriveCommunicationFactory.CreateCANGMASCommunicationInfo(IPAddress.Loopback, IPAddress.Loopback, "a01", CANNodeType.DS402);
            IDriveCommunication com = DriveCommunicationFactory.CreateCommunication(info);
            IDriveErrorObject error;
            Assert.True(com.Connect(out error));
            try
            {
                Send(com, "RC=1");
                Send(com, "RV[1]=2");
                Send(com, "RL=100");
                Send(com, "RG=1");
                Send(com, "RR=2");
                // Gives the drive time to fill the recording before BH=1 uploads it.
                Thread.Sleep(100);
                string record = Send(com, "BH=1");
                // varType 00, 4-byte items (08), 100 items, time multiplier 1, factor, items.
                Assert.StartsWith("0008006400", record);
                // A 20-character header plus 100 items at 8 hex characters each (4 bytes) gives 20
                // + 800 = 820 characters.
                Assert.Equal(20 + 100 * 8, record.Length);
            }
            finally
            {
                com.Disconnect();
            }
        }
    }

    /// <summary>
    /// The CANopen rules of the client (CANDS301 / CANDriveBase) against a scripted bus.
    /// </summary>
    public class CanProtocolTests
    {
        /// <summary>
        /// A bus whose node answers each frame with what the script returns (null: no answer).
        /// </summary>
        private class ScriptedBus : CANBus
        {
            /// <summary>
            /// Maps each sent frame to the node's reply, or to null for no reply.
            /// </summary>
            public Func<CANFrame, CANFrame> Script;
            public readonly List<CANFrame> Sent = new List<CANFrame>();

            public override bool VirtualTransmit(CANFrame cObj)
            {
                // The recorded frame is rebuilt from the sent frame's fields, and tests inspect
                // Sent after the call returns.
                CANFrame copy = new CANFrame(cObj.CobID, cObj.FrameData);
                copy.InitializeFrame(cObj.FunctionCode, cObj.NodeID, cObj.FrameData, (UInt16)cObj.Length);
                Sent.Add(copy);
                CANFrame reply = Script(copy);
                if (reply != null)
                {
                    // Delivers the reply the way the bus's receive path does: it fills the frame
                    // slot for that function code in the node's data and sets its event, which
                    // wakes the waiting client call. With no reply, nothing is set and the client
                    // waits until its timeout.
                    CANNodeData data = this[reply.NodeID];
                    data.GetFrame(reply.FunctionCode).InitializeFrame(reply.FunctionCode, reply.NodeID, reply.FrameData, (UInt16)reply.Length);
                    data.GetEvent(reply.FunctionCode).Set();
                }
                return true;
            }
        }

        /// <summary>
        /// Builds a server reply (SDO_tx) from node 1, with the given bytes padded with zeros to 8.
        /// </summary>
        private static CANFrame Sdo(params byte[] data)
        {
            byte[] frame = new byte[8];
            Array.Copy(data, frame, data.Length);
            return new CANFrame(CANFunctionCode.SDO_tx, 1, frame);
        }

        /// <summary>
        /// An SDO server for one object holding text, answering uploads segment by segment.
        /// toggleFault: the segment reply with that number carries the wrong toggle.
        /// </summary>
        private static Func<CANFrame, CANFrame> UploadServer(string text, int toggleFault = -1)
        {
            // offset and segment are captured by the lambda and reset on each initiate request, so
            // one server can handle repeated uploads.
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            int offset = 0;
            int segment = 0;
            return request =>
            {
                byte b0 = request.FrameData[0];
                // 0x40 is an initiate-upload request. The reply 0x41 echoes the index and
                // subindex, indicates the size, and carries the byte count little-endian in bytes
                // 4..7.
                if (b0 == 0x40)
                {
                    offset = 0;
                    segment = 0;
                    byte[] size = BitConverter.GetBytes(bytes.Length);
                    return Sdo(0x41, request.FrameData[1], request.FrameData[2], request.FrameData[3], size[0], size[1], size[2], size[3]);
                }
                // A segment request carries its toggle in bit 4; the server normally echoes it
                // back.
                bool toggle = (b0 & 0x10) != 0;
                int count = Math.Min(7, bytes.Length - offset);
                bool last = offset + count >= bytes.Length;
                // The reply with the 0-based number toggleFault flips the toggle, so the client
                // should see a mismatch.
                bool sendToggle = segment == toggleFault ? !toggle : toggle;
                byte[] reply = new byte[8];
                // Header: toggle in bit 4, unused byte count in bits 1..3, last-segment flag in
                // bit 0. For the 16-byte version text the segments carry 7, 7 and 2 bytes, and the
                // last header is 0x0B (n = 5, c = 1, t = 0).
                reply[0] = (byte)((sendToggle ? 0x10 : 0) | ((7 - count) << 1) | (last ? 1 : 0));
                Array.Copy(bytes, offset, reply, 1, count);
                offset += count;
                segment++;
                return Sdo(reply);
            };
        }

        [Fact]
        public void SegmentedUpload_AlternatesToggleAndJoinsSegments()
        {
            ScriptedBus bus = new ScriptedBus();
            bus.Script = UploadServer("Gold 01.01.16.00");
            CANDriveBase drive = new CANDriveBase(1, bus, "");

            string response;
            Assert.True(drive.SendCommand("VR", out response, 200));
            // A successful command answers as the command, a carriage return, the value and a
            // semicolon.
            Assert.Equal("VR\rGold 01.01.16.00;", response);

            // initiate upload of 0x100A/0, then three segments with t = 0, 1, 0
            Assert.Equal(0x601, bus.Sent[0].CobID);
            Assert.Equal(new byte[] { 0x40, 0x0A, 0x10, 0x00 }, new[] { bus.Sent[0].FrameData[0], bus.Sent[0].FrameData[1], bus.Sent[0].FrameData[2], bus.Sent[0].FrameData[3] });
            Assert.Equal(4, bus.Sent.Count);
            // The segment requests are 0x60 and 0x70 (the toggle is bit 4), alternating 0, 1, 0
            // for the three segments of 16 bytes.
            Assert.Equal(0x60, bus.Sent[1].FrameData[0]);
            Assert.Equal(0x70, bus.Sent[2].FrameData[0]);
            Assert.Equal(0x60, bus.Sent[3].FrameData[0]);
        }

        [Fact]
        public void SegmentedUpload_WrongToggleFails()
        {
            ScriptedBus bus = new ScriptedBus();
            bus.Script = UploadServer("Gold 01.01.16.00", 1);
            CANDriveBase drive = new CANDriveBase(1, bus, "");

            string response = "unchanged";
            // A toggle mismatch on segment 1 fails the upload, and the ref string keeps its
            // earlier value.
            Assert.False(drive.SDOUploadStringSeg(0x100A, 0, ref response, 200));
            Assert.Equal("unchanged", response);
        }

        [Fact]
        public void SegmentedDownload_SendsSevenByteSegmentsWithUnusedCountAndLastFlag()
        {
            ScriptedBus bus = new ScriptedBus();
            List<byte> received = new List<byte>();
            bus.Script = request =>
            {
                byte b0 = request.FrameData[0];
                // A command specifier of 1 in the top three bits is an initiate download; it is
                // acknowledged with 0x60, which echoes the index and subindex.
                if ((b0 >> 5) == 1)
                    return Sdo(0x60, request.FrameData[1], request.FrameData[2], request.FrameData[3]);
                // n counts the unused bytes at the end of the segment, so 7 - n data bytes follow
                // the header.
                int n = (b0 >> 1) & 7;
                for (int i = 0; i < 7 - n; i++)
                    received.Add(request.FrameData[1 + i]);
                // Acknowledges the segment with specifier 1 and the request's toggle bit.
                return Sdo((byte)(0x20 | (b0 & 0x10)));
            };
            CANDriveBase drive = new CANDriveBase(1, bus, "");
            byte[] data = new byte[17];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(i + 1);

            Assert.True(drive.SDODownloadSeg(0x2031, 0, data.Length, data, 200));

            // initiate with the size indicated, then segments of 7, 7 and 3 bytes
            Assert.Equal(0x21, bus.Sent[0].FrameData[0]);
            Assert.Equal(17, BitConverter.ToInt32(bus.Sent[0].FrameData, 4));
            // 17 bytes split as 7, 7 and 3. The first two segments have n = 0, toggles 0 and 1,
            // and no last flag.
            Assert.Equal(0x00, bus.Sent[1].FrameData[0]);
            Assert.Equal(0x10, bus.Sent[2].FrameData[0]);
            Assert.Equal(0x09, bus.Sent[3].FrameData[0]); // t = 0, n = 4, c = 1
            Assert.Equal(data, received.ToArray());
        }

        [Fact]
        public void ShortText_IsDownloadedExpedited()
        {
            ScriptedBus bus = new ScriptedBus();
            bus.Script = request => Sdo(0x60, request.FrameData[1], request.FrameData[2], request.FrameData[3]);
            CANDriveBase drive = new CANDriveBase(1, bus, "");

            // Two bytes fit in one expedited frame, so no segments follow.
            Assert.True(drive.SDODownloadString(0x1023, 1, "MO", 200));
            Assert.Single(bus.Sent);
            Assert.Equal(0x2B, bus.Sent[0].FrameData[0]); // ccs 1, n = 2, e = 1, s = 1
            Assert.Equal((byte)'M', bus.Sent[0].FrameData[4]);
            Assert.Equal((byte)'O', bus.Sent[0].FrameData[5]);
        }

        [Fact]
        public void AbortFrame_FailsTheTransfer()
        {
            ScriptedBus bus = new ScriptedBus();
            // Every request is answered with an abort (0x80). The abort code 0x06020000 is in
            // bytes 4..7, little-endian.
            bus.Script = request => Sdo(0x80, request.FrameData[1], request.FrameData[2], request.FrameData[3], 0x00, 0x00, 0x02, 0x06);
            CANDriveBase drive = new CANDriveBase(1, bus, "");

            CANFrame reply;
            // SDOIntUpload only reports that a reply came; SDOAbort is what identifies that reply
            // as an abort.
            Assert.True(drive.SDOIntUpload(0x100A, 0, out reply, 200));
            Assert.True(drive.SDOAbort(reply));
            Assert.Equal(0x06020000, BitConverter.ToInt32(reply.FrameData, 4));
            string response = string.Empty;
            // The string transfers, both segmented upload and download, report the abort as a
            // failure.
            Assert.False(drive.SDOUploadStringSeg(0x100A, 0, ref response, 200));
            Assert.False(drive.SDODownloadString(0x1023, 1, "AC=1e7", 200));
        }

        [Theory]
        [InlineData("VR", true)]
        [InlineData("BH=1", true)]
        [InlineData("DF", true)]
        [InlineData("AC=1e7", true)]
        [InlineData("VR", false)]
        [InlineData("AC=1e7", false)]
        public void SdoCommand_AbortOrTimeoutFailsTheCommand(string command, bool abort)
        {
            ScriptedBus bus = new ScriptedBus();
            // Each command either gets an abort or no reply at all, so it fails by timeout.
            bus.Script = request => abort ? Sdo(0x80, request.FrameData[1], request.FrameData[2], request.FrameData[3], 0x00, 0x00, 0x02, 0x06) : null;
            CANDriveBase drive = new CANDriveBase(1, bus, "");

            string response;
            Assert.False(drive.SendCommand(command, out response, 100));
            // A failed command answers as the command, a carriage return, then "?;".
            Assert.Equal(command + "\r?;", response);
        }

        [Fact]
        public void RecordUpload_MaskAboveEightBitsNamesItsSubIndex()
        {
            // BH=256 sets only bit 8 of the mask, which selects subindex 9.
            Assert.Equal(9, new GallerexCANObjectDictionary().GetObjectByCommand("BH=256").SubIndex);
        }

        [Fact]
        public void NoReply_TimesOutWithNullFrame()
        {
            ScriptedBus bus = new ScriptedBus();
            bus.Script = request => null;
            CANDriveBase drive = new CANDriveBase(1, bus, "");

            Stopwatch watch = Stopwatch.StartNew();
            CANFrame reply;
            // With no reply, SDOTrRx waits the whole timeout and returns a null frame.
            Assert.False(drive.SDOTrRx(new CANFrame(CANFunctionCode.SDO_rx, 1, new byte[8]), out reply, 150));
            Assert.Null(reply);
            // 10 ms of slack allows for timer granularity.
            Assert.True(watch.ElapsedMilliseconds >= 140);

            string response;
            Assert.False(drive.SendCommand("MO", out response, 100));
            Assert.Equal("MO\r?;", response);
        }

        [Fact]
        public void Pdo2_EncodesCommandAndDecodesValueAndErrorFrames()
        {
            ScriptedBus bus = new ScriptedBus();
            bus.Script = request =>
            {
                // Cloned so the frame recorded in Sent keeps the request's bytes.
                byte[] d = (byte[])request.FrameData.Clone();
                if (d[0] == 'X')
                {
                    // error: bit 14 of the index word, the drive error code in bytes 4..7
                    d[3] |= 0x40;
                    BitConverter.GetBytes(21).CopyTo(d, 4);
                }
                else if (request.Length == 4)
                {
                    BitConverter.GetBytes(1.5f).CopyTo(d, 4);
                    d[3] |= 0x80;
                }
                return new CANFrame(CANFunctionCode.PDO2_tx, 1, d);
            };
            CANDriveBase drive = new CANDriveBase(1, bus, "");

            // an assignment with an integer value: 8 bytes, echoed by the drive
            string response;
            Assert.True(drive.SendCommand("RV[1]=7", out response, 200));
            Assert.Equal("RV[1]=7\r;", response);
            CANFrame sent = bus.Sent[0];
            // 0x301 is the PDO2 receive COB-ID of node 1 (0x300 + 1).
            Assert.Equal(0x301, sent.CobID);
            Assert.Equal(8, sent.Length);
            // Both mnemonic letters, then the array index 1 as a little-endian 16-bit word.
            Assert.Equal(new byte[] { (byte)'R', (byte)'V', 0x01, 0x00 }, new[] { sent.FrameData[0], sent.FrameData[1], sent.FrameData[2], sent.FrameData[3] });
            Assert.Equal(7, BitConverter.ToInt32(sent.FrameData, 4));

            // a query: 4 bytes; the reply carries a float (bit 15 of the index word)
            Assert.True(drive.SendCommand("KP[1]", out response, 200));
            Assert.Equal(4, bus.Sent[1].Length);
            Assert.Equal("KP[1]\r1.5;", response);

            Assert.False(drive.SendCommand("XY", out response, 200));
            // The error reply carries the drive's code 21 as a single character before "?;".
            Assert.Equal("XY\r" + (char)21 + "?;", response);
        }
    }
}
