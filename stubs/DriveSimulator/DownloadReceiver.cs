// Stand-in drive (stubs/DriveSimulator): the drive's reception of binary downloads (DL packets), SimplIQ firmware records and flash writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DriveSimulator
{
    /// <summary>
    /// Takes the download traffic of every link (through DriveInterpreter.RawInput and a command
    /// handler) and keeps what it received, so callers and tests can compare it with what was sent:
    /// - DL packets (little-endian): the 24-byte init packet 'D' 'L' num=0 size=24 fileChecksum
    ///   fileLength(u32) pathLen path target type packetChecksum 0x1234, then data packets
    ///   num size data checksum 0x1234 numbered 1, 2, ..., the last one numbered 0xFFFF. A packet
    ///   checksum makes the 16-bit sum of the little-endian words before it zero (an odd last byte
    ///   is a low byte); the file checksum is the same rule over the whole image. Titan answers
    ///   ACK_CMPL to every packet of a firmware image, ACK_DATA otherwise, and every drive ACK_CMPL to the last packet
    ///   of a complete image. A bad packet gets NAC_CHCK, an incomplete image NAC_DATA.
    /// - Gold's device status AA[1] (hex text): 6 running firmware; AA[3]=... restarts it in its boot
    ///   loader (1); a received ATMEL image (type 3) gives 2 (DSP undefined), a DSP image (type 2) 6.
    /// - SimplIQ: after DF (DSP1) or DS (DSP2), each S-record line is answered by one byte: A (ACK),
    ///   B (NACK: not a valid record), F (Load_Finish, on the S7/S8/S9 end record). Flash is written
    ///   by BulkAndMemoryCommands (LP[1], DL##); clrfls(n) needs TP[6] set to the key WS[6] answers.
    /// </summary>
    public class DownloadReceiver : IDriveLink
    {
        #region Constants

        /// <summary>Download types (INTERNAL_DOWNLOAD_TYPE of the init packet).</summary>
        public const int TypeDriveFirmware = 2;
        public const int TypeAtmelFirmware = 3;

        /// <summary>Gold device status values (AA[1]).</summary>
        public const uint StatusBoot = 0x01;
        public const uint StatusDspUndefined = 0x02;
        public const uint StatusFirmware = 0x06;

        /// <summary>The key WS[6] answers; TP[6] must hold it for clrfls.</summary>
        public const int FlashKey = 0x5A;

        private const int InitPacketSize = 24;
        private const int MaxDataPacketSize = 8 + 4096;
        private const ushort LastPacketNumber = 0xFFFF;
        private const int TitanTocSize = 136;

        #endregion

        #region Fields

        private static readonly ConditionalWeakTable<DriveInterpreter, DownloadReceiver> Receivers = new ConditionalWeakTable<DriveInterpreter, DownloadReceiver>();
        private static readonly Regex IndexedPattern = new Regex(@"^(?<name>[A-Za-z]{2})\[(?<index>\d+)\](=(?<value>.*))?$");

        private readonly DriveInterpreter _interpreter;
        private readonly object _lock = new object();
        private readonly Dictionary<int, byte[]> _images = new Dictionary<int, byte[]>();
        private readonly Dictionary<string, int> _registers = new Dictionary<string, int>();
        private readonly List<int> _clearedSectors = new List<int>();
        private readonly List<byte> _image = new List<byte>();
        private readonly List<byte> _records = new List<byte>();
        private RawInputHandler _previousRawInput;
        private bool _inSession;
        private int _type;
        private uint _length;
        private ushort _fileChecksum;
        private ushort _nextPacket;
        private int _recordsTarget;
        private byte[] _dsp1;
        private uint _deviceStatus = StatusFirmware;

        #endregion

        #region Constructors

        public DownloadReceiver(DriveInterpreter interpreter)
        {
            _interpreter = interpreter;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The data bytes of the SimplIQ DSP1 records of the last complete record download (null: none).
        /// </summary>
        public byte[] Dsp1Image
        {
            get { lock (_lock) { return _dsp1; } }
        }

        /// <summary>
        /// The flash sectors clrfls has cleared, in order.
        /// </summary>
        public int[] ClearedSectors
        {
            get { lock (_lock) { return _clearedSectors.ToArray(); } }
        }

        #endregion

        #region Functions

        /// <summary>
        /// The receiver started for this interpreter (null: none).
        /// </summary>
        public static DownloadReceiver Of(DriveInterpreter interpreter)
        {
            DownloadReceiver receiver;
            return Receivers.TryGetValue(interpreter, out receiver) ? receiver : null;
        }

        public string Start()
        {
            Receivers.AddOrUpdate(_interpreter, this);
            _previousRawInput = _interpreter.RawInput;
            _interpreter.RawInput = RawInput;
            _interpreter.AddCommandHandler(Command);
            return "download receiver (DL packets, SimplIQ records and flash)";
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The last complete image received by DL packets with this download type (null: none).
        /// </summary>
        public byte[] GetImage(int downloadType)
        {
            lock (_lock)
            {
                byte[] image;
                return _images.TryGetValue(downloadType, out image) ? (byte[])image.Clone() : null;
            }
        }

        /// <summary>
        /// The DL packet checksum rule: two's complement of the 16-bit sum of the little-endian
        /// words of data[offset, offset+count) (an odd last byte is a low byte).
        /// </summary>
        public static ushort WordChecksum(IList<byte> data, int offset, int count)
        {
            ushort sum = 0;
            for (var i = 0; i < count; i += 2)
            {
                var word = data[offset + i] | (i + 1 < count ? data[offset + i + 1] << 8 : 0);
                sum += (ushort)word;
            }
            return (ushort)(~sum + 1);
        }

        private int RawInput(byte[] buffer, int count, out string reply)
        {
            int used;
            reply = null;
            lock (_lock)
            {
                used = _recordsTarget != 0 ? ReceiveRecord(buffer, count, out reply) : 0;
                if (used == 0)
                {
                    used = ReceivePacket(buffer, count, out reply);
                }
            }
            if (used == 0 && _previousRawInput != null)
            {
                return _previousRawInput(buffer, count, out reply);
            }
            return used;
        }

        private int ReceivePacket(byte[] buffer, int count, out string reply)
        {
            reply = null;
            if (buffer[0] == 'D' && (count < 2 || buffer[1] == 'L'))
            {
                if (count < 3)
                {
                    return -1;
                }
                if (buffer[2] != 0)
                {
                    // "DL##..." and "DL" + CR are text commands.
                    return 0;
                }
                if (count < InitPacketSize)
                {
                    return -1;
                }
                reply = ReceiveInitPacket(buffer);
                return InitPacketSize;
            }
            if (!_inSession)
            {
                return 0;
            }
            // A data packet starts with the expected number (or 0xFFFF) and a plausible size.
            if (buffer[0] != (byte)_nextPacket && buffer[0] != 0xFF)
            {
                return 0;
            }
            if (count < 2)
            {
                return -1;
            }
            var number = (ushort)(buffer[0] | buffer[1] << 8);
            if (number != _nextPacket && number != LastPacketNumber)
            {
                return 0;
            }
            if (count < 4)
            {
                return -1;
            }
            var size = buffer[2] | buffer[3] << 8;
            if (size < 8 || size > MaxDataPacketSize)
            {
                return 0;
            }
            if (count < size)
            {
                return -1;
            }
            reply = ReceiveDataPacket(buffer, number, size);
            return size;
        }

        private string ReceiveInitPacket(byte[] packet)
        {
            _inSession = false;
            if (ReadUInt16(packet, 4) != InitPacketSize || ReadUInt16(packet, 22) != 0x1234
                || WordChecksum(packet, 0, 20) != ReadUInt16(packet, 20))
            {
                return "NAC_CHCK;";
            }
            _fileChecksum = ReadUInt16(packet, 6);
            _length = (uint)(packet[8] | packet[9] << 8 | packet[10] << 16 | packet[11] << 24);
            _type = ReadUInt16(packet, 18);
            _nextPacket = 1;
            _image.Clear();
            _inSession = true;
            return Acknowledge();
        }

        private string ReceiveDataPacket(byte[] packet, ushort number, int size)
        {
            if (ReadUInt16(packet, size - 2) != 0x1234 || WordChecksum(packet, 0, size - 4) != ReadUInt16(packet, size - 4))
            {
                return "NAC_CHCK;";
            }
            for (var i = 4; i < size - 4; i++)
            {
                _image.Add(packet[i]);
            }
            if (number != LastPacketNumber)
            {
                _nextPacket++;
                return Acknowledge();
            }
            _inSession = false;
            var image = _image.ToArray();
            if (image.Length != _length || WordChecksum(image, 0, image.Length) != _fileChecksum || !IsCompleteImage(image))
            {
                return "NAC_DATA;";
            }
            _images[_type] = image;
            // Parameters (4), PAL (5) and the user program (6) go to the drive's memory (DriveMemory).
            DriveMemory.For(_interpreter).StoreDownload(_type, image);
            if (_type == TypeAtmelFirmware)
            {
                _deviceStatus = StatusDspUndefined;
            }
            if (_type == TypeDriveFirmware)
            {
                _deviceStatus = StatusFirmware;
                TakeVersion(image);
            }
            return "ACK_CMPL;";
        }

        /// <summary>
        /// A firmware image carries its version as text NN.NN.NN.NN; VR answers it afterwards.
        /// </summary>
        private void TakeVersion(byte[] image)
        {
            var match = Regex.Match(Encoding.Latin1.GetString(image), @"\d\d\.\d\d\.\d\d\.\d\d");
            if (match.Success)
            {
                _interpreter.FirmwareVersion = match.Value;
            }
        }

        /// <summary>
        /// A Titan firmware image starts with its table of contents (Titan_TOC: 15 text start/length
        /// pairs, then bin 1 and bin 5, little-endian uint each) and must hold every part it lists.
        /// </summary>
        private bool IsCompleteImage(byte[] image)
        {
            if (_type != TypeDriveFirmware || _interpreter.Hardware != "Titan")
            {
                return true;
            }
            if (image.Length < TitanTocSize)
            {
                return false;
            }
            for (var offset = 0; offset < TitanTocSize; offset += 8)
            {
                var start = (long)BitConverter.ToUInt32(image, offset);
                var length = (long)BitConverter.ToUInt32(image, offset + 4);
                if (length == 0 || length >= 0x7FFFFFFF || start == 0xFFFFFFFF)
                {
                    continue;
                }
                if (start + length > image.Length)
                {
                    return false;
                }
            }
            return true;
        }

        private string Acknowledge()
        {
            return _interpreter.Hardware == "Titan" && _type == TypeDriveFirmware ? "ACK_CMPL;" : "ACK_DATA;";
        }

        private int ReceiveRecord(byte[] buffer, int count, out string reply)
        {
            reply = null;
            if (buffer[0] == '\n')
            {
                return 1;
            }
            if (buffer[0] != 'S' || (count > 1 && !char.IsDigit((char)buffer[1])))
            {
                return 0;
            }
            var end = Array.IndexOf(buffer, (byte)'\r', 0, count);
            if (end < 0)
            {
                return -1;
            }
            var record = Encoding.ASCII.GetString(buffer, 0, end);
            var used = end + 1 < count && buffer[end + 1] == '\n' ? end + 2 : end + 1;
            byte[] bytes = RecordBytes(record);
            if (bytes == null)
            {
                reply = "B";
                return used;
            }
            switch (record[1])
            {
                case '1':
                case '2':
                case '3':
                    // Data record: count, address (2, 3 or 4 bytes), data, checksum.
                    var addressLength = record[1] - '0' + 1;
                    for (var i = 1 + addressLength; i < bytes.Length - 1; i++)
                    {
                        _records.Add(bytes[i]);
                    }
                    reply = "A";
                    break;
                case '7':
                case '8':
                case '9':
                    if (_recordsTarget == 1)
                    {
                        _dsp1 = _records.ToArray();
                        TakeVersion(_dsp1);
                    }
                    _recordsTarget = 0;
                    reply = "F";
                    break;
                default:
                    reply = "A";
                    break;
            }
            return used;
        }

        /// <summary>
        /// The bytes after "S<type>" of a valid S-record (count, address, data, checksum: the ones'
        /// complement of the low byte of the sum of the others), or null.
        /// </summary>
        private static byte[] RecordBytes(string record)
        {
            if (record.Length < 6 || (record.Length % 2) != 0)
            {
                return null;
            }
            var bytes = new byte[(record.Length - 2) / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(record.Substring(2 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return null;
                }
            }
            var sum = 0;
            for (var i = 0; i < bytes.Length - 1; i++)
            {
                sum += bytes[i];
            }
            return bytes[0] == bytes.Length - 1 && (byte)~sum == bytes[bytes.Length - 1] ? bytes : null;
        }

        /// <summary>
        /// The download commands (null: not one of them).
        /// </summary>
        private string Command(string command)
        {
            var text = command.Trim();
            var upper = text.ToUpperInvariant();
            lock (_lock)
            {
                switch (upper)
                {
                    case "DF":
                        // Firmware download follows: SimplIQ takes DSP1 records next.
                        _records.Clear();
                        _recordsTarget = _interpreter.Hardware == "SimplIQ" ? 1 : 0;
                        return DriveInterpreter.Reply(command, "");
                    case "DS":
                        _records.Clear();
                        _recordsTarget = _interpreter.Hardware == "SimplIQ" ? 2 : 0;
                        return DriveInterpreter.Reply(command, "");
                    case "DL":
                    case "BU":
                        return DriveInterpreter.Reply(command, "");
                }
                if (upper.StartsWith("CLRFLS(", StringComparison.Ordinal) && upper.EndsWith(")", StringComparison.Ordinal))
                {
                    int sector;
                    if (!int.TryParse(text.Substring(7, text.Length - 8), NumberStyles.Integer, CultureInfo.InvariantCulture, out sector))
                    {
                        return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue);
                    }
                    if (Register("TP", 6) != FlashKey)
                    {
                        return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorReadOnly);
                    }
                    _clearedSectors.Add(sector);
                    return DriveInterpreter.Reply(command, "");
                }
                var match = IndexedPattern.Match(text);
                if (!match.Success)
                {
                    return null;
                }
                var name = match.Groups["name"].Value.ToUpperInvariant();
                var index = int.Parse(match.Groups["index"].Value, CultureInfo.InvariantCulture);
                var value = match.Groups["value"].Success ? match.Groups["value"].Value : null;
                switch (name)
                {
                    case "AA":
                        if (_interpreter.Hardware != "Gold" || (index != 1 && index != 3))
                        {
                            return null;
                        }
                        if (index == 3 && value != null)
                        {
                            // The drive restarts in its boot loader.
                            _deviceStatus = StatusBoot;
                            return DriveInterpreter.Reply(command, "");
                        }
                        return index == 1 && value == null
                            ? DriveInterpreter.Reply(command, _deviceStatus.ToString("X", CultureInfo.InvariantCulture))
                            : null;
                    case "WS":
                        if (value != null)
                        {
                            return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorReadOnly);
                        }
                        // WS[6]: the flash key; WS[30]: 0, an incremental-encoder drive (no DSP2).
                        return DriveInterpreter.Reply(command, (index == 6 ? FlashKey : 0).ToString(CultureInfo.InvariantCulture));
                    case "TP":
                        if (value == null)
                        {
                            return DriveInterpreter.Reply(command, Register(name, index).ToString(CultureInfo.InvariantCulture));
                        }
                        int number;
                        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                        {
                            return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue);
                        }
                        _registers[name + index] = number;
                        return DriveInterpreter.Reply(command, "");
                }
                return null;
            }
        }

        private int Register(string name, int index)
        {
            int value;
            return _registers.TryGetValue(name + index, out value) ? value : 0;
        }

        private static ushort ReadUInt16(byte[] data, int offset)
        {
            return (ushort)(data[offset] | data[offset + 1] << 8);
        }

        #endregion
    }
}
