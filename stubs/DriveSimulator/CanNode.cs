// Stand-in drive (stubs/DriveSimulator): the drive's CAN side, a CANopen node reached through the stand-in CAN libraries over UDP loopback (127.0.0.1:DRIVE_PORT+1).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DriveSimulator
{
    /// <summary>
    /// Each datagram is one CAN frame: 4 bytes COB-ID little-endian, 1 byte DLC, 8 data bytes;
    /// replies go back in the same format to the sender. The node answers for every node ID
    /// (1..127), with the request's node ID in the reply:
    /// - NMT (0x000): accepted, no reply.
    /// - SDO (0x600 + node, reply 0x580 + node): CiA 301 server, expedited and segmented, with
    ///   aborts. Objects: 0x100A/0 version text (VR); 0x1023/1 OS command (runs the text),
    ///   0x1023/3 its reply (the value, or the error code character and '?'); 0x2030/n the
    ///   recording of signal n-1 (BH); 0x2031/0 download data blocks; 0x2090, 0x2091 SimplIQ
    ///   firmware records (accepted).
    /// - PDO2 (0x300 + node, reply 0x280 + node): the binary command interpreter.
    /// </summary>
    public class CanNode : IDriveLink
    {
        #region Constants

        private const int FrameSize = 13;

        private const uint AbortToggle = 0x05030000;
        private const uint AbortCommand = 0x05040001;
        private const uint AbortReadOnly = 0x06010002;
        private const uint AbortWriteOnly = 0x06010001;
        private const uint AbortNoObject = 0x06020000;
        private const uint AbortNoSubIndex = 0x06090011;
        private const uint AbortTransfer = 0x08000020;
        private const uint AbortDeviceState = 0x08000022;

        #endregion

        #region Nested types

        /// <summary>
        /// One SDO transfer in progress (per sender and node).
        /// </summary>
        private class SdoTransfer
        {
            public bool Upload;
            public ushort Index;
            public byte SubIndex;
            public bool Toggle;
            public List<byte> Data = new List<byte>();
            public int Offset;
        }

        #endregion

        #region Fields

        private readonly DriveInterpreter _interpreter;
        private readonly SimulatorSettings _settings;
        private readonly object _lock = new object();
        private readonly Dictionary<string, SdoTransfer> _transfers = new Dictionary<string, SdoTransfer>();
        private readonly Dictionary<int, string> _osReplies = new Dictionary<int, string>();
        private Socket _socket;
        private Thread _thread;

        #endregion

        #region Constructors

        public CanNode(DriveInterpreter interpreter, SimulatorSettings settings)
        {
            _interpreter = interpreter;
            _settings = settings;
        }

        #endregion

        #region Link

        /// <summary>
        /// Port the node listens on (DRIVE_PORT + 1).
        /// </summary>
        public int Port
        {
            get { return _settings.Port + 1; }
        }

        public string Start()
        {
            var endPoint = new IPEndPoint(IPAddress.Loopback, Port);
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.Bind(endPoint);
            _thread = new Thread(Run) { IsBackground = true, Name = "CAN link" };
            _thread.Start();
            return "CAN " + endPoint;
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
            var buffer = new byte[256];
            while (true)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int count;
                try
                {
                    count = _socket.ReceiveFrom(buffer, ref remote);
                }
                catch (SocketException ex)
                {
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
                var datagram = new byte[count];
                Array.Copy(buffer, datagram, count);
                var reply = HandleDatagram(remote.ToString(), datagram);
                if (reply == null)
                {
                    continue;
                }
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

        #endregion

        #region Frames

        /// <summary>
        /// Answers one datagram from the sender named sender; returns the reply datagram or null.
        /// </summary>
        private byte[] HandleDatagram(string sender, byte[] datagram)
        {
            if (datagram == null || datagram.Length < 5)
            {
                return null;
            }
            var cobId = BitConverter.ToInt32(datagram, 0);
            var dlc = Math.Min((int)datagram[4], 8);
            var data = new byte[8];
            Array.Copy(datagram, 5, data, 0, Math.Min(dlc, datagram.Length - 5));
            var function = cobId & 0x780;
            var node = cobId & 0x7F;
            // NMT frames (COB-ID 0x000) arrive with node 0 and are dropped here, so this stub
            // keeps no NMT state at all. A CANopen node changes state on NMT commands and, after a
            // reset command, sends a boot-up message; this stub does neither.
            if (node == 0)
            {
                return null;
            }
            byte[] replyData;
            int replyLength;
            lock (_lock)
            {
                switch (function)
                {
                    case 0x600:
                        replyData = Sdo(sender + "/" + node, node, data);
                        replyLength = 8;
                        function = 0x580;
                        break;
                    case 0x300:
                        replyData = Pdo2(data, dlc, out replyLength);
                        function = 0x280;
                        break;
                    default:
                        return null;
                }
            }
            if (replyData == null)
            {
                return null;
            }
            var reply = new byte[FrameSize];
            BitConverter.GetBytes(function + node).CopyTo(reply, 0);
            reply[4] = (byte)replyLength;
            Array.Copy(replyData, 0, reply, 5, 8);
            return reply;
        }

        #endregion

        #region PDO2

        /// <summary>
        /// Request: bytes 0-1 the command letters, bytes 2-3 the index (bit 15: the value is a
        /// float), bytes 4-7 the value when DLC is 8 (an assignment). Reply: the same letters and
        /// index; an assignment echoes the request; a query returns the value as Int32 or, with
        /// bit 15, as float; an error sets bit 14 with the drive error code in bytes 4-7. A query
        /// answered with no value gets a 4-byte reply.
        /// </summary>
        private byte[] Pdo2(byte[] data, int dlc, out int replyLength)
        {
            var word = BitConverter.ToUInt16(data, 2);
            var isFloat = (word & 0x8000) != 0;
            var index = word & 0x3FFF;
            var command = new string(new[] { (char)data[0], (char)data[1] });
            if (index != 0)
            {
                command += "[" + index.ToString(CultureInfo.InvariantCulture) + "]";
            }
            var isSet = dlc >= 8;
            if (isSet)
            {
                command += "=" + (isFloat
                    ? DriveInterpreter.FormatNumber(BitConverter.ToSingle(data, 4))
                    : BitConverter.ToInt32(data, 4).ToString(CultureInfo.InvariantCulture));
            }

            var reply = new byte[8];
            reply[0] = data[0];
            reply[1] = data[1];
            string value;
            int error;
            Run(command, out value, out error);
            if (error != 0)
            {
                BitConverter.GetBytes((ushort)(index | 0x4000)).CopyTo(reply, 2);
                BitConverter.GetBytes(error).CopyTo(reply, 4);
                replyLength = 8;
                return reply;
            }
            if (isSet)
            {
                Array.Copy(data, reply, 8);
                replyLength = 8;
                return reply;
            }
            BitConverter.GetBytes((ushort)index).CopyTo(reply, 2);
            if (value.Length == 0)
            {
                replyLength = 4;
                return reply;
            }
            double number;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                // Text cannot travel on PDO2.
                BitConverter.GetBytes((ushort)(index | 0x4000)).CopyTo(reply, 2);
                BitConverter.GetBytes(DriveInterpreter.ErrorBadCommand).CopyTo(reply, 4);
                replyLength = 8;
                return reply;
            }
            if (number == Math.Floor(number) && number >= int.MinValue && number <= int.MaxValue)
            {
                BitConverter.GetBytes((int)number).CopyTo(reply, 4);
            }
            else
            {
                BitConverter.GetBytes((ushort)(index | 0x8000)).CopyTo(reply, 2);
                BitConverter.GetBytes((float)number).CopyTo(reply, 4);
            }
            replyLength = 8;
            return reply;
        }

        /// <summary>
        /// Runs a text command: value is the reply's value; error the drive error code (0: none).
        /// </summary>
        private void Run(string command, out string value, out int error)
        {
            var reply = _interpreter.Execute(command);
            var start = reply.IndexOf('\r');
            var body = start < 0 ? reply : reply.Substring(start + 1);
            if (body.EndsWith(";", StringComparison.Ordinal))
            {
                body = body.Substring(0, body.Length - 1);
            }
            if (body.Length == 2 && body[1] == '?')
            {
                error = body[0];
                value = string.Empty;
                return;
            }
            error = 0;
            value = body;
        }

        #endregion

        #region SDO server

        private static byte[] SdoFrame(byte byte0, ushort index, byte subIndex)
        {
            var frame = new byte[8];
            frame[0] = byte0;
            frame[1] = (byte)(index & 0xFF);
            frame[2] = (byte)(index >> 8);
            frame[3] = subIndex;
            return frame;
        }

        private static byte[] Abort(ushort index, byte subIndex, uint code)
        {
            var frame = SdoFrame(0x80, index, subIndex);
            BitConverter.GetBytes(code).CopyTo(frame, 4);
            return frame;
        }

        private byte[] Sdo(string key, int node, byte[] data)
        {
            var ccs = data[0] >> 5;
            var index = (ushort)(data[1] | (data[2] << 8));
            var subIndex = data[3];
            SdoTransfer transfer;
            _transfers.TryGetValue(key, out transfer);

            switch (ccs)
            {
                case 1:
                    {
                        // Initiate download
                        _transfers.Remove(key);
                        uint abort;
                        if (!CanWrite(index, subIndex, out abort))
                        {
                            return Abort(index, subIndex, abort);
                        }
                        if ((data[0] & 0x02) != 0)
                        {
                            var count = (data[0] & 0x01) != 0 ? 4 - ((data[0] >> 2) & 0x03) : 4;
                            var bytes = new byte[count];
                            Array.Copy(data, 4, bytes, 0, count);
                            if (!Write(node, index, subIndex, bytes, out abort))
                            {
                                return Abort(index, subIndex, abort);
                            }
                        }
                        else
                        {
                            _transfers[key] = new SdoTransfer { Upload = false, Index = index, SubIndex = subIndex };
                        }
                        return SdoFrame(0x60, index, subIndex);
                    }
                case 0:
                    {
                        // Download segment
                        if (transfer == null || transfer.Upload)
                        {
                            return Abort(0, 0, AbortCommand);
                        }
                        var toggle = (data[0] & 0x10) != 0;
                        if (toggle != transfer.Toggle)
                        {
                            _transfers.Remove(key);
                            return Abort(transfer.Index, transfer.SubIndex, AbortToggle);
                        }
                        var valid = 7 - ((data[0] >> 1) & 0x07);
                        for (var i = 0; i < valid; i++)
                        {
                            transfer.Data.Add(data[1 + i]);
                        }
                        transfer.Toggle = !transfer.Toggle;
                        if ((data[0] & 0x01) != 0)
                        {
                            _transfers.Remove(key);
                            uint abort;
                            if (!Write(node, transfer.Index, transfer.SubIndex, transfer.Data.ToArray(), out abort))
                            {
                                return Abort(transfer.Index, transfer.SubIndex, abort);
                            }
                        }
                        return new byte[] { (byte)(0x20 | (toggle ? 0x10 : 0)), 0, 0, 0, 0, 0, 0, 0 };
                    }
                case 2:
                    {
                        // Initiate upload
                        _transfers.Remove(key);
                        byte[] bytes;
                        uint abort;
                        if (!Read(node, index, subIndex, out bytes, out abort))
                        {
                            return Abort(index, subIndex, abort);
                        }
                        if (bytes.Length > 0 && bytes.Length <= 4)
                        {
                            var frame = SdoFrame((byte)(0x43 | ((4 - bytes.Length) << 2)), index, subIndex);
                            Array.Copy(bytes, 0, frame, 4, bytes.Length);
                            return frame;
                        }
                        var started = new SdoTransfer { Upload = true, Index = index, SubIndex = subIndex };
                        started.Data.AddRange(bytes);
                        _transfers[key] = started;
                        var reply = SdoFrame(0x41, index, subIndex);
                        BitConverter.GetBytes(bytes.Length).CopyTo(reply, 4);
                        return reply;
                    }
                case 3:
                    {
                        // Upload segment
                        if (transfer == null || !transfer.Upload)
                        {
                            return Abort(0, 0, AbortCommand);
                        }
                        var toggle = (data[0] & 0x10) != 0;
                        if (toggle != transfer.Toggle)
                        {
                            _transfers.Remove(key);
                            return Abort(transfer.Index, transfer.SubIndex, AbortToggle);
                        }
                        var count = Math.Min(7, transfer.Data.Count - transfer.Offset);
                        var last = transfer.Offset + count >= transfer.Data.Count;
                        var reply = new byte[8];
                        reply[0] = (byte)((toggle ? 0x10 : 0) | ((7 - count) << 1) | (last ? 0x01 : 0));
                        for (var i = 0; i < count; i++)
                        {
                            reply[1 + i] = transfer.Data[transfer.Offset + i];
                        }
                        transfer.Offset += count;
                        transfer.Toggle = !transfer.Toggle;
                        if (last)
                        {
                            _transfers.Remove(key);
                        }
                        return reply;
                    }
                case 4:
                    // Abort from the client: drop the transfer, no reply.
                    _transfers.Remove(key);
                    return null;
                default:
                    _transfers.Remove(key);
                    return Abort(index, subIndex, AbortCommand);
            }
        }

        #endregion

        #region Objects

        private static bool CanWrite(ushort index, byte subIndex, out uint abort)
        {
            abort = 0;
            switch (index)
            {
                case 0x1023:
                    if (subIndex == 1)
                    {
                        return true;
                    }
                    abort = subIndex == 3 ? AbortReadOnly : AbortNoSubIndex;
                    return false;
                case 0x2031:
                case 0x2090:
                case 0x2091:
                    return true;
                case 0x100A:
                case 0x2030:
                    abort = AbortReadOnly;
                    return false;
            }
            abort = AbortNoObject;
            return false;
        }

        /// <summary>
        /// A completed download to an object.
        /// </summary>
        private bool Write(int node, ushort index, byte subIndex, byte[] bytes, out uint abort)
        {
            abort = 0;
            switch (index)
            {
                case 0x1023:
                    {
                        // OS command: run it now; the reply waits in sub 3.
                        var command = Encoding.Latin1.GetString(bytes).TrimEnd('\0', '\r', '\n');
                        string value;
                        int error;
                        Run(command, out value, out error);
                        _osReplies[node] = error != 0 ? (char)error + "?" : value;
                        return true;
                    }
                case 0x2031:
                    {
                        // A download data block, handed to the interpreter's binary input.
                        var hook = _interpreter.RawInput;
                        if (hook == null)
                        {
                            abort = AbortTransfer;
                            return false;
                        }
                        string reply;
                        var used = hook(bytes, bytes.Length, out reply);
                        if (used <= 0 || (reply != null && reply.StartsWith("NAC", StringComparison.Ordinal)))
                        {
                            abort = AbortTransfer;
                            return false;
                        }
                        return true;
                    }
                case 0x2090:
                case 0x2091:
                    // SimplIQ firmware records: accepted.
                    return true;
            }
            abort = AbortNoObject;
            return false;
        }

        /// <summary>
        /// The bytes an upload of an object returns.
        /// </summary>
        private bool Read(int node, ushort index, byte subIndex, out byte[] bytes, out uint abort)
        {
            bytes = null;
            abort = 0;
            switch (index)
            {
                case 0x100A:
                    {
                        string value;
                        int error;
                        Run("VR", out value, out error);
                        bytes = Encoding.Latin1.GetBytes(value);
                        return true;
                    }
                case 0x1023:
                    {
                        if (subIndex == 1)
                        {
                            abort = AbortWriteOnly;
                            return false;
                        }
                        // Only sub-indexes 1 and 3 of the OS command object exist here, so reading
                        // sub 0 or sub 2 aborts with "sub-index does not exist". CiA 301 also
                        // defines sub 0 (highest sub-index) and sub 2 (command status) for object
                        // 0x1023.
                        if (subIndex != 3)
                        {
                            abort = AbortNoSubIndex;
                            return false;
                        }
                        string reply;
                        _osReplies.TryGetValue(node, out reply);
                        bytes = Encoding.Latin1.GetBytes(reply ?? string.Empty);
                        return true;
                    }
                case 0x2030:
                    {
                        if (subIndex < 1 || subIndex > 32)
                        {
                            abort = AbortNoSubIndex;
                            return false;
                        }
                        var mask = (uint)1 << (subIndex - 1);
                        string value;
                        int error;
                        Run("BH=" + mask.ToString(CultureInfo.InvariantCulture), out value, out error);
                        bytes = error == 0 ? RecordBytes(value) : null;
                        if (bytes == null)
                        {
                            abort = AbortDeviceState;
                            return false;
                        }
                        return true;
                    }
                case 0x2031:
                case 0x2090:
                case 0x2091:
                    abort = AbortWriteOnly;
                    return false;
            }
            abort = AbortNoObject;
            return false;
        }

        /// <summary>
        /// Turns the text recording (BH=mask: 20-character hex header - varType, hex characters
        /// per item, item count, time multiplier, factor bits - then the items, most significant
        /// digit first) into the record the CAN upload carries.
        /// Gold: varType, 2 x bytes per item, Int16 count, Int16 time multiplier, Single factor,
        /// then the items, all little-endian.
        /// SimplIQ (the layout CANDS301 reads, one 7-byte first segment): varType in bits 0-3 and
        /// the represent code in bits 4-7 (0: 2-byte items, 1: 4-byte items), Int16 count, Int16
        /// time multiplier, the factor as a half-precision float; then the items, little-endian.
        /// </summary>
        private byte[] RecordBytes(string text)
        {
            if (text == null || text.Length < 20)
            {
                return null;
            }
            try
            {
                var varType = byte.Parse(text.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var charsPerItem = byte.Parse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var count = ushort.Parse(text.Substring(4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var multiplier = ushort.Parse(text.Substring(8, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var factorBits = uint.Parse(text.Substring(12, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var bytesPerItem = charsPerItem / 2;
                if (bytesPerItem != 2 && bytesPerItem != 4 || text.Length < 20 + count * charsPerItem)
                {
                    return null;
                }
                var bytes = new List<byte>();
                if (_interpreter.Hardware == "SimplIQ")
                {
                    bytes.Add((byte)((varType & 0x0F) | ((bytesPerItem == 2 ? 0 : 1) << 4)));
                    bytes.AddRange(BitConverter.GetBytes(count));
                    bytes.AddRange(BitConverter.GetBytes(multiplier));
                    bytes.AddRange(BitConverter.GetBytes((Half)BitConverter.Int32BitsToSingle((int)factorBits)));
                }
                else
                {
                    bytes.Add(varType);
                    bytes.Add(charsPerItem);
                    bytes.AddRange(BitConverter.GetBytes(count));
                    bytes.AddRange(BitConverter.GetBytes(multiplier));
                    bytes.AddRange(BitConverter.GetBytes(factorBits));
                }
                for (var i = 0; i < count; i++)
                {
                    var item = uint.Parse(text.Substring(20 + i * charsPerItem, charsPerItem), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    var itemBytes = BitConverter.GetBytes(item);
                    for (var b = 0; b < bytesPerItem; b++)
                    {
                        bytes.Add(itemBytes[b]);
                    }
                }
                return bytes.ToArray();
            }
            catch (FormatException)
            {
                return null;
            }
        }

        #endregion
    }
}
