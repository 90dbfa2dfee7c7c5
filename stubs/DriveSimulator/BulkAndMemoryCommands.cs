// Stand-in drive (stubs/DriveSimulator): the drive's memory upload and download commands (LS#, LB#, LP/LS, DL##, CP, CC) and the Titan bulk buffers (WB).
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DriveSimulator
{
    /// <summary>
    /// Answers the memory commands of the hardware type the drive is set to, on DriveMemory:
    /// Gold and Titan "LS#n" (n = count &lt;&lt; 20 | address; reply: hex of 2 header bytes, the bytes and a
    /// pad byte for an odd count, each byte pair written second byte first); Titan
    /// "LB#1,address,count,1" (binary reply: echo, CR, 16-bit checksum little endian, the
    /// bytes, ';'); SimplIQ "LP[1]=address", "LP[2]=count", "LS" (reply: hex of the bytes in
    /// memory order, ESC, 16-bit sum of the bytes as 4 hex digits), "DL##hex ESC XXXX" (writes at
    /// LP[1]), "LP[3]" (user program partition), "CP" (erases it); "CC=n" checks the downloaded program's checksum; Titan "WB[n+20]"
    /// (type codes of bulk buffer n) and "WB[n+10]" (its values, framed like LB#).
    /// </summary>
    public class BulkAndMemoryCommands : IDriveLink
    {
        #region Constants

        private const char Esc = '\u001B';

        #endregion

        #region Fields

        private static readonly Regex TitanRead = new Regex(@"^LB#(?<type>\d+),(?<address>\d+),(?<count>\d+),(?<flag>\d+)$");
        private static readonly Regex LpSet = new Regex(@"^LP\[(?<index>\d+)\](=(?<value>.*))?$", RegexOptions.IgnoreCase);
        private static readonly Regex BulkRead = new Regex(@"^WB\[(?<index>\d+)\]$", RegexOptions.IgnoreCase);

        private readonly DriveInterpreter _interpreter;
        private readonly DriveMemory _memory;
        private readonly uint[] _lp = new uint[4];

        #endregion

        #region Constructors

        public BulkAndMemoryCommands(DriveInterpreter interpreter)
        {
            _interpreter = interpreter;
            _memory = DriveMemory.For(interpreter);
        }

        #endregion

        #region Functions

        public string Start()
        {
            _interpreter.AddCommandHandler(Handle);
            return "memory commands (" + _memory.Hardware + " layout)";
        }

        public void Dispose()
        {
        }

        private string Handle(string command)
        {
            _memory.ApplyPending();
            if (command.StartsWith("CC=", StringComparison.OrdinalIgnoreCase))
            {
                int value;
                if (!int.TryParse(command.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue);
                }
                return value == _memory.ProgramChecksum() ? DriveInterpreter.Reply(command, "") : DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue);
            }
            switch (_memory.Hardware)
            {
                case "Gold":
                    return command.StartsWith("LS#", StringComparison.Ordinal) ? GoldRead(command) : null;
                case "Titan":
                    if (command.StartsWith("LB#", StringComparison.Ordinal))
                    {
                        return TitanReadCommand(command);
                    }
                    if (command.StartsWith("LS#", StringComparison.Ordinal))
                    {
                        return GoldRead(command);
                    }
                    return BulkRead.IsMatch(command) ? Bulk(command) : null;
                case "SimplIQ":
                    return SimplIQ(command);
            }
            return null;
        }

        private string GoldRead(string command)
        {
            uint number;
            if (!uint.TryParse(command.Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue);
            }
            int count = (int)((number >> 20) & 0xFF);
            uint address = number & 0xFFFFF;
            byte[] data = _memory.Read(address, count);
            if (data == null)
            {
                return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue);
            }
            byte[] words = new byte[2 + count + count % 2];
            Array.Copy(data, 0, words, 2, count);
            StringBuilder hex = new StringBuilder(words.Length * 2);
            for (int i = 0; i < words.Length; i += 2)
            {
                hex.Append(words[i + 1].ToString("X2", CultureInfo.InvariantCulture));
                hex.Append(words[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return DriveInterpreter.Reply(command, hex.ToString());
        }

        private string TitanReadCommand(string command)
        {
            Match match = TitanRead.Match(command);
            uint address;
            int count;
            if (!match.Success || match.Groups["type"].Value != "1"
                || !uint.TryParse(match.Groups["address"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out address)
                || !int.TryParse(match.Groups["count"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out count))
            {
                return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue);
            }
            byte[] data = _memory.Read(address, count);
            return data == null ? DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue) : BinaryReply(command, data);
        }

        /// <summary>
        /// echo, CR, checksum (the DL packet checksum of the bytes, little endian), the bytes, ';'.
        /// </summary>
        private static string BinaryReply(string command, byte[] data)
        {
            ushort checksum = DownloadReceiver.WordChecksum(data, 0, data.Length);
            StringBuilder reply = new StringBuilder(command.Length + 4 + data.Length);
            reply.Append(command).Append('\r').Append((char)(checksum & 0xFF)).Append((char)(checksum >> 8));
            foreach (byte b in data)
            {
                reply.Append((char)b);
            }
            return reply.Append(';').ToString();
        }

        private string SimplIQ(string command)
        {
            Match lp = LpSet.Match(command);
            if (lp.Success)
            {
                int index = int.Parse(lp.Groups["index"].Value, CultureInfo.InvariantCulture);
                uint number;
                if (index == 3 && !lp.Groups["value"].Success)
                {
                    return DriveInterpreter.Reply(command, DriveMemory.ProgramAddress.ToString(CultureInfo.InvariantCulture));
                }
                if ((index == 1 || index == 2) && lp.Groups["value"].Success
                    && uint.TryParse(lp.Groups["value"].Value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number))
                {
                    _lp[index] = number;
                    return DriveInterpreter.Reply(command, "");
                }
                return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue);
            }
            if (command == "LS")
            {
                byte[] data = _lp[2] > 0x10000 ? null : _memory.Read(_lp[1], (int)_lp[2]);
                if (data == null)
                {
                    return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue);
                }
                ushort sum = 0;
                StringBuilder hex = new StringBuilder(data.Length * 2 + 5);
                foreach (byte b in data)
                {
                    sum += b;
                    hex.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                }
                hex.Append(Esc).Append(sum.ToString("X4", CultureInfo.InvariantCulture));
                return DriveInterpreter.Reply(command, hex.ToString());
            }
            if (command.StartsWith("DL##", StringComparison.Ordinal))
            {
                return SimplIQWrite(command);
            }
            if (command == "CP")
            {
                _memory.ClearProgram();
                return DriveInterpreter.Reply(command, "");
            }
            return null;
        }

        /// <summary>
        /// "DL##" hex ESC XXXX: XXXX is the 16-bit sum of the bytes of "DL##" and of the data;
        /// the data goes to LP[1] (flash of a firmware download, or the user program partition).
        /// </summary>
        private string SimplIQWrite(string command)
        {
            int esc = command.IndexOf(Esc);
            ushort checksum;
            if (esc < 0 || command.Length != esc + 5 || (esc - 4) % 2 != 0
                || !ushort.TryParse(command.Substring(esc + 1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out checksum))
            {
                return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue);
            }
            byte[] data = new byte[(esc - 4) / 2];
            ushort sum = 'D' + 'L' + '#' + '#';
            for (int i = 0; i < data.Length; i++)
            {
                if (!byte.TryParse(command.Substring(4 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out data[i]))
                {
                    return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue);
                }
                sum += data[i];
            }
            if (sum != checksum || !_memory.Write(_lp[1], data))
            {
                return DriveInterpreter.ErrorReply(command, DriveInterpreter.ErrorBadValue);
            }
            uint end = _lp[1] + (uint)data.Length;
            if (_lp[1] >= DriveMemory.ProgramAddress && end <= DriveMemory.ProgramAddress + DriveMemory.ProgramMaxLength)
            {
                _memory.ProgramLength = Math.Max(_memory.ProgramLength, (int)(end - DriveMemory.ProgramAddress));
            }
            return DriveInterpreter.Reply(command, "");
        }

        /// <summary>
        /// Titan bulk buffers 0-3. WB[20+n]: one type code per value (1 U8, 2 S16, 3 U16, 4 S32,
        /// 5 U32, 6 FLOAT, 7 DOUBLE, 8 S64); WB[10+n]: the values little endian in that order,
        /// framed like an LB# reply. Buffer 0: PX (S32), VX (S32), IQ (FLOAT), MO (U32); buffer 1:
        /// UM (U8), PL (S16), TS (U16), PX (S64), IQ (DOUBLE); buffers 2 and 3: KP[1], KP[2] (S32).
        /// </summary>
        private string Bulk(string command)
        {
            int index = int.Parse(BulkRead.Match(command).Groups["index"].Value, CultureInfo.InvariantCulture);
            int buffer = index >= 20 ? index - 20 : index - 10;
            if (index < 10 || buffer < 0 || buffer > 3)
            {
                // Not a bulk buffer of this drive: left to the other handlers (or a bad command).
                return null;
            }
            string[] names;
            byte[] types;
            switch (buffer)
            {
                case 0:
                    names = new[] { "PX", "VX", "IQ", "MO" };
                    types = new byte[] { 4, 4, 6, 5 };
                    break;
                case 1:
                    names = new[] { "UM", "PL", "TS", "PX", "IQ" };
                    types = new byte[] { 1, 2, 3, 8, 7 };
                    break;
                default:
                    names = new[] { "KP[1]", "KP[2]" };
                    types = new byte[] { 4, 4 };
                    break;
            }
            if (index >= 20)
            {
                StringBuilder codes = new StringBuilder();
                foreach (byte type in types)
                {
                    codes.Append((char)type);
                }
                return DriveInterpreter.Reply(command, codes.ToString());
            }
            MemoryStream values = new MemoryStream();
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                int element = 0;
                if (name.Contains("["))
                {
                    element = int.Parse(name.Substring(3, name.Length - 4), CultureInfo.InvariantCulture);
                    name = name.Substring(0, 2);
                }
                double value;
                _interpreter.TryGetNumber(name, element, out value);
                byte[] bytes;
                switch (types[i])
                {
                    case 1: bytes = new[] { (byte)(int)value }; break;
                    case 2: bytes = BitConverter.GetBytes((short)value); break;
                    case 3: bytes = BitConverter.GetBytes((ushort)value); break;
                    case 4: bytes = BitConverter.GetBytes((int)value); break;
                    case 5: bytes = BitConverter.GetBytes((uint)value); break;
                    case 6: bytes = BitConverter.GetBytes((float)value); break;
                    case 7: bytes = BitConverter.GetBytes(value); break;
                    default: bytes = BitConverter.GetBytes((long)value); break;
                }
                values.Write(bytes, 0, bytes.Length);
            }
            return BinaryReply(command, values.ToArray());
        }

        #endregion
    }
}
