// Stand-in drive (stubs/DriveSimulator): the drive's command interpreter; every link (UDP, TCP, serial, CAN) calls Execute.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DriveSimulator
{
    /// <summary>
    /// The drive's ASCII command interpreter. Execute takes one command without its CR and
    /// returns the complete reply: "echo CR value ;" for a query, "echo CR ;" for a set or an
    /// action, "echo CR code-byte ?;" for an error. Replies are strings of chars 0-255, one
    /// char per byte (links write them as Latin-1). It keeps variables and arrays in memory, the
    /// motor (MotionAxis) and the recorder (SignalRecorder). Thread-safe: one command at a time.
    /// </summary>
    public class DriveInterpreter
    {
        #region Constants

        // Drive error codes (the code byte before '?'); each has its text in the personality's
        // error table (Text_10 of Personality.xml).
        /// <summary>Unknown command.</summary>
        public const int ErrorBadCommand = 21;
        /// <summary>Index missing, not allowed or out of range.</summary>
        public const int ErrorBadIndex = 22;
        /// <summary>The command cannot be set.</summary>
        public const int ErrorReadOnly = 23;
        /// <summary>Motion command while the motor is off.</summary>
        public const int ErrorMotorOff = 25;
        /// <summary>Recorder upload without recorded data.</summary>
        public const int ErrorRecorderNotReady = 26;
        /// <summary>Value missing or not a number, or not accepted.</summary>
        public const int ErrorBadValue = 58;

        // Status register bits (SR and sr; the same register for every hardware type).
        public const int SrServoEnabled = 1 << 4;
        public const int SrProgramRunning = 1 << 12;
        public const int SrMotion = 1 << 18;

        /// <summary>
        /// Firmware version part of VR; a firmware download replaces it with the image's version.
        /// </summary>
        public string FirmwareVersion { get; set; } = "01.01.16.00";

        /// <summary>
        /// The value of SN[4].
        /// </summary>
        public const long SerialNumber = 7001234;

        /// <summary>
        /// Sampling time in µs, the value of TS.
        /// </summary>
        public const int SampleTimeMicroseconds = 50;

        #endregion

        #region Properties

        /// <summary>
        /// "Gold", "SimplIQ" or "Titan".
        /// </summary>
        public string Hardware { get; private set; }

        /// <summary>
        /// The personality file the drive was made from (its texts are the drive's memory).
        /// </summary>
        public string PersonalityPath { get; private set; }

        /// <summary>
        /// The parameters of the personality's binary parameter block: each CUserParameters line
        /// with a Code other than none and not Edit=no, in file order, with its element count (0: a scalar).
        /// </summary>
        public List<KeyValuePair<string, int>> BlockParameters { get; } = new List<KeyValuePair<string, int>>();

        /// <summary>
        /// User program running (status register bit 12); XQ sets it, HP clears it.
        /// </summary>
        public bool ProgramRunning { get; set; }

        /// <summary>
        /// Seconds since the drive started; the time base of motion and recorder.
        /// </summary>
        public double Now
        {
            get { return _clock.Elapsed.TotalSeconds; }
        }

        /// <summary>
        /// Called on each link before the text parser with the bytes received so far (binary
        /// download packets, SimplIQ firmware records). See RawInputHandler. Null: text only.
        /// </summary>
        public RawInputHandler RawInput { get; set; }

        /// <summary>
        /// Called after each Execute with the command and its reply (null: no trace).
        /// </summary>
        public Action<string, string> Trace { get; set; }

        #endregion

        #region Fields

        private static readonly Regex CommandPattern = new Regex(@"^(?<name>[A-Za-z]{2})(\[(?<index>\d+)\])?(=(?<value>.*))?$");

        private readonly object _lock = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Dictionary<string, VariableDefinition> _definitions = new Dictionary<string, VariableDefinition>();
        private readonly Dictionary<string, double[]> _values = new Dictionary<string, double[]>();
        private readonly List<Func<string, string>> _handlers = new List<Func<string, string>>();
        private readonly MotionAxis _axis = new MotionAxis();
        private readonly SignalRecorder _recorder;

        #endregion

        #region Constructors

        /// <summary>
        /// hardware: "Gold", "SimplIQ" or "Titan". personalityPath: a personality XML whose
        /// CUserParameters (version.h) adds the drive's parameters with their sizes and
        /// defaults; null or missing: built-in commands only.
        /// </summary>
        public DriveInterpreter(string hardware, string personalityPath)
        {
            Hardware = hardware;
            PersonalityPath = personalityPath;
            DefineBuiltIns();
            if (personalityPath != null && File.Exists(personalityPath))
            {
                DefineFromPersonality(personalityPath);
            }
            _recorder = new SignalRecorder(ReadNumber, SignalValue, hardware == "Titan");
        }

        #endregion

        #region Functions

        /// <summary>
        /// Runs one command (without CR) and returns the whole reply (echo, CR, value, ';' or the error form).
        /// </summary>
        public string Execute(string command)
        {
            lock (_lock)
            {
                var now = Now;
                _recorder.Update(now);
                string reply = null;
                foreach (var handler in _handlers)
                {
                    reply = handler(command);
                    if (reply != null)
                    {
                        break;
                    }
                }
                if (reply == null)
                {
                    reply = ExecuteBuiltIn(command, now);
                }
                if (Trace != null)
                {
                    Trace(command, reply);
                }
                return reply;
            }
        }

        /// <summary>
        /// Adds a handler asked before the built-in commands: it gets the command (no CR) and
        /// returns the whole reply, or null to leave the command to the others (used for the
        /// personality upload and download commands). Runs under the interpreter's lock.
        /// </summary>
        public void AddCommandHandler(Func<string, string> handler)
        {
            lock (_lock)
            {
                _handlers.Add(handler);
            }
        }

        /// <summary>
        /// Defines (or redefines) a mnemonic: size 0 is a scalar, otherwise an array of size elements.
        /// </summary>
        public void Define(VariableDefinition definition)
        {
            lock (_lock)
            {
                _definitions[definition.Name] = definition;
                var values = new double[Math.Max(1, definition.Size)];
                for (var i = 0; i < values.Length; i++)
                {
                    values[i] = definition.DefaultValue;
                }
                _values[definition.Name] = values;
            }
        }

        /// <summary>
        /// The stored value of NAME or NAME[index] (index 0 for a scalar), as a query would read
        /// it (PX, VX, SO, SR, ... are computed). False for an unknown name or index.
        /// </summary>
        public bool TryGetNumber(string name, int index, out double value)
        {
            lock (_lock)
            {
                var command = index > 0 || IsArray(name) ? name + "[" + index + "]" : name;
                var reply = ExecuteBuiltIn(command, Now);
                value = 0;
                if (reply.EndsWith("?;", StringComparison.Ordinal))
                {
                    return false;
                }
                var text = reply.Substring(command.Length + 1, reply.Length - command.Length - 2);
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }
        }

        /// <summary>
        /// Sets NAME or NAME[index] as "NAME[index]=value" would. Returns 0, or the drive error code.
        /// </summary>
        public int SetNumber(string name, int index, double value)
        {
            lock (_lock)
            {
                var command = (index > 0 || IsArray(name) ? name + "[" + index + "]" : name) + "=" + FormatNumber(value);
                var reply = ExecuteBuiltIn(command, Now);
                return reply.EndsWith("?;", StringComparison.Ordinal) ? reply[reply.Length - 3] : 0;
            }
        }

        /// <summary>
        /// "echo CR value ;"
        /// </summary>
        public static string Reply(string command, string value)
        {
            return command + "\r" + value + ";";
        }

        /// <summary>
        /// "echo CR code ?;" with the code as one byte.
        /// </summary>
        public static string ErrorReply(string command, int code)
        {
            return command + "\r" + (char)code + "?;";
        }

        /// <summary>
        /// Whole numbers as integers ("100000"), others with invariant decimals ("1.5").
        /// </summary>
        public static string FormatNumber(double value)
        {
            if (value == Math.Floor(value) && Math.Abs(value) < 9e18)
            {
                return ((long)value).ToString(CultureInfo.InvariantCulture);
            }
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private bool IsArray(string name)
        {
            VariableDefinition definition;
            return _definitions.TryGetValue(name.ToUpperInvariant(), out definition) && definition.Size > 0;
        }

        private string ExecuteBuiltIn(string command, double now)
        {
            var text = command.Trim();
            if (text.StartsWith("XQ", StringComparison.OrdinalIgnoreCase))
            {
                // XQ##label: the user program starts.
                ProgramRunning = true;
                return Reply(command, "");
            }
            var match = CommandPattern.Match(text);
            if (!match.Success)
            {
                return ErrorReply(command, ErrorBadCommand);
            }
            var name = match.Groups["name"].Value.ToUpperInvariant();
            VariableDefinition definition;
            if (!_definitions.TryGetValue(name, out definition))
            {
                return ErrorReply(command, ErrorBadCommand);
            }
            var hasIndex = match.Groups["index"].Success;
            var index = 0;
            if (hasIndex && !int.TryParse(match.Groups["index"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out index))
            {
                return ErrorReply(command, ErrorBadIndex);
            }
            var isSet = match.Groups["value"].Success;
            var valueText = isSet ? match.Groups["value"].Value.Trim() : null;

            // Commands with an argument that are not stores: BH=mask (text upload), BH[2]=mask (binary upload).
            if (name == "BH")
            {
                return hasIndex && index != 2 ? ErrorReply(command, ErrorBadIndex) : RecorderUpload(command, hasIndex, valueText);
            }
            if (hasIndex != definition.Size > 0 || index >= Math.Max(1, definition.Size))
            {
                return ErrorReply(command, ErrorBadIndex);
            }

            if (!isSet)
            {
                if (definition.IsAction)
                {
                    return RunAction(command, name, now);
                }
                return Reply(command, Read(name, index, now));
            }
            if (definition.ReadOnly || definition.IsAction)
            {
                return ErrorReply(command, ErrorReadOnly);
            }
            double value;
            if (!TryParseValue(valueText, out value))
            {
                return ErrorReply(command, ErrorBadValue);
            }
            var error = Write(name, index, value, now);
            return error == 0 ? Reply(command, "") : ErrorReply(command, error);
        }

        /// <summary>
        /// The text a query answers.
        /// </summary>
        private string Read(string name, int index, double now)
        {
            switch (name)
            {
                case "SR":
                    var status = ComputeStatus(now);
                    _recorder.NoteStatusPoll();
                    return status.ToString(CultureInfo.InvariantCulture);
                // VR: "<family> <version>" (the product-info loader takes the family word).
                case "VR":
                    return Hardware + " " + FirmwareVersion;
                case "VP":
                    return "1";
                case "TS":
                    return SampleTimeMicroseconds.ToString(CultureInfo.InvariantCulture);
                case "SO":
                    return FormatNumber(_values["MO"][0]);
                case "PX":
                    return FormatNumber(Math.Round(_axis.PositionAt(now)));
                case "VX":
                    return FormatNumber(Math.Round(_axis.VelocityAt(now)));
                case "IQ":
                    return FormatNumber(Math.Round(_axis.CurrentAt(now), 3));
                case "SN":
                    return index == 4 ? SerialNumber.ToString(CultureInfo.InvariantCulture) : FormatNumber(_values[name][index]);
            }
            return FormatNumber(_values[name][index]);
        }

        /// <summary>
        /// Stores a value with its effects; returns 0 or a drive error code.
        /// </summary>
        private int Write(string name, int index, double value, double now)
        {
            switch (name)
            {
                case "MO":
                    if (value != 0 && value != 1)
                    {
                        return ErrorBadValue;
                    }
                    if (value == 0)
                    {
                        _axis.Halt(now);
                    }
                    break;
                case "PX":
                    _axis.SetPosition(now, value);
                    break;
                case "RR":
                    if (value == 2 || value == 3)
                    {
                        // The recorder reads RR-related settings through ReadNumber; store first.
                        _values[name][index] = value;
                        if (!_recorder.Start((int)value, now))
                        {
                            return ErrorBadValue;
                        }
                        return 0;
                    }
                    if (value == 0 || value == -1)
                    {
                        _recorder.Stop();
                        break;
                    }
                    return ErrorBadValue;
            }
            _values[name][index] = value;
            return 0;
        }

        /// <summary>
        /// Commands that act: BG begins the relative move PR, HP stops the user program;
        /// SV, LD, EI are accepted.
        /// </summary>
        private string RunAction(string command, string name, double now)
        {
            switch (name)
            {
                case "BG":
                    if (_values["MO"][0] != 1)
                    {
                        return ErrorReply(command, ErrorMotorOff);
                    }
                    _axis.BeginMove(now, _values["PR"][0], _values["SP"][0], _values["AC"][0], _values["DC"][0]);
                    _recorder.NoteBegin(now);
                    break;
                case "HP":
                    ProgramRunning = false;
                    break;
            }
            return Reply(command, "");
        }

        private string RecorderUpload(string command, bool hasIndex, string valueText)
        {
            int mask;
            if (valueText == null || !int.TryParse(valueText, NumberStyles.Integer, CultureInfo.InvariantCulture, out mask))
            {
                return ErrorReply(command, ErrorBadValue);
            }
            if (!hasIndex)
            {
                var text = _recorder.TextUpload(mask);
                return text == null ? ErrorReply(command, ErrorRecorderNotReady) : Reply(command, text);
            }
            var data = _recorder.BinaryUpload(mask);
            if (data == null)
            {
                return ErrorReply(command, ErrorRecorderNotReady);
            }
            var reply = new StringBuilder(command.Length + 1 + data.Length);
            reply.Append(command).Append('\r');
            foreach (var b in data)
            {
                reply.Append((char)b);
            }
            return reply.ToString();
        }

        private int ComputeStatus(double now)
        {
            var status = 0;
            if (_values["MO"][0] == 1)
            {
                status |= SrServoEnabled;
            }
            if (ProgramRunning)
            {
                status |= SrProgramRunning;
            }
            status |= _recorder.StatusBits;
            if (_axis.IsMoving(now))
            {
                status |= SrMotion;
            }
            return status;
        }

        /// <summary>
        /// Recorder signal values by Vectors.ini index: 1 position and 3 position command
        /// (counts), 2 velocity (counts/s), 10 active current and 12 current command (A); others 0.
        /// </summary>
        private double SignalValue(int signal, double t)
        {
            switch (signal)
            {
                case 1:
                case 3:
                    return Math.Round(_axis.PositionAt(t));
                case 2:
                    return Math.Round(_axis.VelocityAt(t));
                case 10:
                case 12:
                    return Math.Round(_axis.CurrentAt(t), 3);
            }
            return 0;
        }

        private double ReadNumber(string name, int index)
        {
            if (name == "TS")
            {
                return SampleTimeMicroseconds;
            }
            double[] values;
            return _values.TryGetValue(name, out values) && index < values.Length ? values[index] : 0;
        }

        private static bool TryParseValue(string text, out double value)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                long hex;
                var ok = long.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex);
                value = hex;
                return ok;
            }
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private void DefineBuiltIns()
        {
            // Motor and motion.
            Define(new VariableDefinition("MO", 0));
            Define(new VariableDefinition("SO", 0, readOnly: true));
            Define(new VariableDefinition("UM", 0, 5));
            Define(new VariableDefinition("PX", 0));
            Define(new VariableDefinition("VX", 0, readOnly: true));
            Define(new VariableDefinition("IQ", 0, readOnly: true));
            Define(new VariableDefinition("AC", 0, 1e6));
            Define(new VariableDefinition("DC", 0, 1e6));
            Define(new VariableDefinition("SP", 0, 1e5));
            Define(new VariableDefinition("PR", 0));
            Define(new VariableDefinition("PA", 0));
            Define(new VariableDefinition("BG", 0, isAction: true));
            // Time.
            Define(new VariableDefinition("TS", 0, readOnly: true));
            // Status, identity, faults.
            Define(new VariableDefinition("SR", 0, readOnly: true));
            Define(new VariableDefinition("VR", 0, readOnly: true));
            Define(new VariableDefinition("VP", 0, readOnly: true));
            Define(new VariableDefinition("SN", 5, readOnly: true));
            Define(new VariableDefinition("EC", 0, readOnly: true));
            Define(new VariableDefinition("AA", 64));
            Define(new VariableDefinition("OV", 64));
            // Recorder.
            Define(new VariableDefinition("RR", 0));
            Define(new VariableDefinition("RC", 0));
            Define(new VariableDefinition("RG", 0, 1));
            Define(new VariableDefinition("RL", 0));
            Define(new VariableDefinition("RV", 17));
            Define(new VariableDefinition("RP", 16));
            Define(new VariableDefinition("FT", 4));
            Define(new VariableDefinition("BH", 4));
            // User program, flash.
            Define(new VariableDefinition("HP", 0, isAction: true));
            Define(new VariableDefinition("SV", 0, isAction: true));
            Define(new VariableDefinition("LD", 0, isAction: true));
            Define(new VariableDefinition("EI", 0, isAction: true));
            // Parameters a parameter file may hold (a personality may redefine them).
            Define(new VariableDefinition("PL", 0));
            Define(new VariableDefinition("KP", 10));
            Define(new VariableDefinition("KG", 200));
            Define(new VariableDefinition("ET", 10));
            Define(new VariableDefinition("CA", 64));
            Define(new VariableDefinition("EA", 10));
            Define(new VariableDefinition("PC", 10));
            Define(new VariableDefinition("RM", 0));
        }

        /// <summary>
        /// Adds the parameters of the personality's CUserParameters block (version.h): each line
        /// "type decl[size]; // Code=XX, ..., Default=v" defines XX with that size (no [size]: a
        /// scalar) and default, and notes the editable ones in BlockParameters. Code=none lines
        /// are skipped; built-in effects (MO, PX, ...) stay.
        /// </summary>
        private void DefineFromPersonality(string path)
        {
            string header;
            try
            {
                var root = XDocument.Load(path).Root;
                var element = root == null ? null : root.Element("version.h");
                header = element == null ? null : element.Value;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("DriveSimulator: cannot read personality " + path + ": " + ex.Message);
                return;
            }
            if (header == null)
            {
                return;
            }
            var start = header.IndexOf("CUserParameters", StringComparison.Ordinal);
            if (start < 0)
            {
                return;
            }
            var open = header.IndexOf('{', start);
            var close = open < 0 ? -1 : header.IndexOf('}', open);
            if (close < 0)
            {
                return;
            }
            var line = new Regex(@"^\s*[A-Za-z_][\w ]*?\s+\w+\s*(\[(?<size>\d+)\])?\s*;.*?Code\s*=\s*(?<code>[A-Za-z]+)(.*?Default\s*=\s*(?<default>[-+0-9.eE]+))?");
            var readOnly = new Regex(@"Edit\s*=\s*no\b", RegexOptions.IgnoreCase);
            foreach (var text in header.Substring(open + 1, close - open - 1).Split('\n'))
            {
                var match = line.Match(text);
                if (!match.Success || match.Groups["code"].Value.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var name = match.Groups["code"].Value.ToUpperInvariant();
                var size = match.Groups["size"].Success ? int.Parse(match.Groups["size"].Value, CultureInfo.InvariantCulture) : 0;
                if (!readOnly.IsMatch(text))
                {
                    BlockParameters.Add(new KeyValuePair<string, int>(name, size));
                }
                double defaultValue = 0;
                if (match.Groups["default"].Success)
                {
                    double.TryParse(match.Groups["default"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out defaultValue);
                }
                VariableDefinition existing;
                if (_definitions.TryGetValue(name, out existing) && (existing.ReadOnly || existing.IsAction) && existing.Size == size)
                {
                    continue;
                }
                Define(new VariableDefinition(name, size, defaultValue));
            }
        }

        #endregion
    }
}
