// Stand-in drive (stubs/DriveSimulator): the simulated signal recorder (RR, RV, RC, RG, RL, RP, FT, BH).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DriveSimulator
{
    /// <summary>
    /// The drive's recorder. Its settings are the interpreter's variables as the host set them
    /// (RV[n] signal of slot n, RC slot mask, RG samples every RG*TS µs, RL length, RP[n] trigger
    /// settings, FT[n] levels); it reads them through the read function when a recording starts
    /// or triggers. Samples are computed from the motion history by the signal function once the
    /// recording has ended, and uploaded with BH.
    /// </summary>
    public class SignalRecorder
    {
        #region Constants

        // RP[3] trigger codes (chosen here; the library sends the numeric values of its
        // TriggerSetupType and TriggerSlope as RP[3], so those enums must use the same numbers).
        // Any other code waits for BG, like TriggerBegin.
        public const int TriggerImmediate = 0;
        public const int TriggerPositive = 1;
        public const int TriggerNegative = 2;
        public const int TriggerWindow = 3;
        public const int TriggerBegin = 4;
        public const int TriggerCombination = 6;

        /// <summary>
        /// Level used for a signal trigger when neither RP[4] nor FT[1] holds one.
        /// </summary>
        public const double DefaultTriggerLevel = 500;

        /// <summary>
        /// The value of RP[1] the library writes on non-Titan drives for the signal trigger; it is not a signal index.
        /// </summary>
        private const int NotASignal = 32768;

        /// <summary>
        /// A recording that a BG happened during ends only after one SR poll has seen it recording
        /// after that BG (so a host that polls SR sees waiting -> recording -> ended); without
        /// such a poll it ends this many seconds after its time is over.
        /// </summary>
        private const double EndWithoutPollSeconds = 2.0;

        #endregion

        #region Properties

        public RecorderState State { get; private set; }

        /// <summary>
        /// Bits 16-17 of the status register for the current state.
        /// </summary>
        public int StatusBits
        {
            get { return ((int)State & 3) << 16; }
        }

        #endregion

        #region Fields

        private readonly Func<string, int, double> _read;
        private readonly Func<int, double, double> _signal;
        private readonly bool _isTitan;

        private int _mode;
        private double _armTime;
        private double _scanFrom;
        private double _startTime;
        private double _endTime;
        private double _sampleTime;
        private int _length;
        private int _resolution;
        private double _bgTime = double.NaN;
        private int _pollsAfterBg;
        private readonly Dictionary<int, double[]> _data = new Dictionary<int, double[]>();

        #endregion

        #region Constructors

        /// <summary>
        /// read(name, index) gives a variable's value (index 0 for a scalar); signal(index, t)
        /// gives the value of recorder signal index (as in the personality's Vectors.ini) at
        /// time t in seconds.
        /// </summary>
        public SignalRecorder(Func<string, int, double> read, Func<int, double, double> signal, bool isTitan)
        {
            _read = read;
            _signal = signal;
            _isTitan = isTitan;
        }

        #endregion

        #region Functions

        /// <summary>
        /// RR=2 (immediate) or RR=3 (triggered as RP[3] says). False when RC or RL is not set.
        /// </summary>
        public bool Start(int condition, double now)
        {
            var rc = (int)_read("RC", 0);
            _length = (int)_read("RL", 0);
            _resolution = Math.Max(1, (int)_read("RG", 0));
            if (rc == 0 || _length <= 0)
            {
                return false;
            }
            _sampleTime = _read("TS", 0) * 1e-6 * _resolution;
            _data.Clear();
            _armTime = now;
            _scanFrom = now;
            _bgTime = double.NaN;
            _pollsAfterBg = 0;
            _mode = condition == 2 ? TriggerImmediate : (int)_read("RP", 3);
            State = RecorderState.Waiting;
            if (_mode == TriggerImmediate || _mode == TriggerCombination)
            {
                Trigger(now, 0);
            }
            return true;
        }

        /// <summary>
        /// RR=0 or RR=-1: the recorder stops and forgets its data.
        /// </summary>
        public void Stop()
        {
            State = RecorderState.Idle;
            _data.Clear();
        }

        /// <summary>
        /// Called on BG: triggers a begin-motion recording.
        /// </summary>
        public void NoteBegin(double now)
        {
            if (State != RecorderState.Waiting && State != RecorderState.Recording)
            {
                return;
            }
            _bgTime = now;
            _pollsAfterBg = 0;
            if (State == RecorderState.Waiting && !IsSignalTrigger(_mode))
            {
                Trigger(now, _read("RP", 2));
            }
        }

        /// <summary>
        /// Called after an SR reply was formed with the current state.
        /// </summary>
        public void NoteStatusPoll()
        {
            if (State == RecorderState.Recording && !double.IsNaN(_bgTime))
            {
                _pollsAfterBg++;
            }
        }

        /// <summary>
        /// Advances the state to time now: looks for the signal trigger, ends the recording.
        /// </summary>
        public void Update(double now)
        {
            if (State == RecorderState.Waiting && IsSignalTrigger(_mode))
            {
                ScanSignalTrigger(now);
            }
            if (State == RecorderState.Recording && now >= _endTime)
            {
                if (double.IsNaN(_bgTime) || _pollsAfterBg > 0 || now >= _endTime + EndWithoutPollSeconds)
                {
                    Finish();
                }
            }
        }

        /// <summary>
        /// Text upload (Gold, SimplIQ): BH=mask. The value is a 20-character hex header (varType,
        /// hex characters per item, item count, time multiplier, factor as IEEE single most
        /// significant byte first) followed by one 8-character item per sample, samples RP[8] to
        /// RP[9] (RP[8] = RP[9] = 0 means the whole recording). Null when there is no such data.
        /// </summary>
        public string TextUpload(int mask)
        {
            double[] samples;
            int from, count;
            if (!GetWindow(mask, out samples, out from, out count))
            {
                return null;
            }
            float factor;
            var scaled = NeedsScaling(samples, from, count, out factor);
            var text = new StringBuilder();
            text.Append("00");
            text.Append("08");
            text.Append(count.ToString("X4", CultureInfo.InvariantCulture));
            text.Append(_resolution.ToString("X4", CultureInfo.InvariantCulture));
            text.Append(BitConverter.SingleToInt32Bits(factor).ToString("X8", CultureInfo.InvariantCulture));
            for (var i = from; i < from + count; i++)
            {
                var value = (int)Math.Round(scaled ? samples[i] / factor : samples[i]);
                text.Append(value.ToString("X8", CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        /// <summary>
        /// Binary upload (Titan): BH[2]=mask. A 12-byte little-endian header (varType, bytes per
        /// item, Int32 item count, Int16 time multiplier, Single factor), the items (Int32 for
        /// whole-number signals, Single otherwise), then ';'. Null when there is no such data.
        /// </summary>
        public byte[] BinaryUpload(int mask)
        {
            double[] samples;
            int from, count;
            if (!GetWindow(mask, out samples, out from, out count))
            {
                return null;
            }
            float factor;
            var isFloat = NeedsScaling(samples, from, count, out factor);
            var bytes = new List<byte>();
            bytes.Add((byte)(isFloat ? 1 : 0));
            bytes.Add(4);
            bytes.AddRange(BitConverter.GetBytes(count));
            bytes.AddRange(BitConverter.GetBytes((short)_resolution));
            bytes.AddRange(BitConverter.GetBytes(1.0f));
            for (var i = from; i < from + count; i++)
            {
                bytes.AddRange(isFloat ? BitConverter.GetBytes((float)samples[i]) : BitConverter.GetBytes((int)Math.Round(samples[i])));
            }
            bytes.Add((byte)';');
            return bytes.ToArray();
        }

        private static bool IsSignalTrigger(int mode)
        {
            return mode == TriggerPositive || mode == TriggerNegative || mode == TriggerWindow;
        }

        /// <summary>
        /// The trigger fired at time t; delayPercent of the recording lies before it (RP[2]).
        /// </summary>
        private void Trigger(double t, double delayPercent)
        {
            var duration = _length * _sampleTime;
            var pre = Math.Max(0, Math.Min(100, delayPercent)) / 100.0;
            _startTime = t - pre * duration;
            _endTime = _startTime + duration;
            State = RecorderState.Recording;
        }

        /// <summary>
        /// Walks the trigger signal in steps of TS from the last scan to now. The signal is RP[1]
        /// on Titan and RV[16] otherwise (velocity, 2, if none); the level is RP[4], else FT[1],
        /// else 500; a window trigger fires on leaving RP[5]..RP[4].
        /// </summary>
        private void ScanSignalTrigger(double now)
        {
            var index = (int)(_isTitan ? _read("RP", 1) : _read("RV", 16));
            if (index <= 0 || index == NotASignal)
            {
                index = 2;
            }
            var high = _read("RP", 4);
            if (high == 0)
            {
                high = _read("FT", 1);
            }
            if (high == 0)
            {
                high = DefaultTriggerLevel;
            }
            var low = _read("RP", 5);
            if (low == 0)
            {
                low = _read("FT", 2);
            }
            var step = Math.Max(1e-6, _read("TS", 0) * 1e-6);
            var previous = _signal(index, _scanFrom);
            for (var t = _scanFrom + step; t <= now; t += step)
            {
                var value = _signal(index, t);
                var fired = false;
                switch (_mode)
                {
                    case TriggerPositive:
                        fired = previous < high && value >= high;
                        break;
                    case TriggerNegative:
                        fired = previous > high && value <= high;
                        break;
                    case TriggerWindow:
                        fired = previous >= low && previous <= high && (value < low || value > high);
                        break;
                }
                previous = value;
                _scanFrom = t;
                if (fired)
                {
                    Trigger(t, _read("RP", 2));
                    return;
                }
            }
        }

        /// <summary>
        /// Computes the samples of every slot in RC: slot n (bit n - 1) records signal RV[n].
        /// </summary>
        private void Finish()
        {
            var rc = (int)_read("RC", 0);
            _data.Clear();
            for (var bit = 0; bit < 16; bit++)
            {
                if ((rc & (1 << bit)) == 0)
                {
                    continue;
                }
                var signal = (int)_read("RV", bit + 1);
                var samples = new double[_length];
                for (var k = 0; k < _length; k++)
                {
                    samples[k] = _signal(signal, _startTime + k * _sampleTime);
                }
                _data[bit] = samples;
            }
            State = RecorderState.Ended;
        }

        private bool GetWindow(int mask, out double[] samples, out int from, out int count)
        {
            samples = null;
            from = 0;
            count = 0;
            if (State != RecorderState.Ended || mask <= 0 || (mask & (mask - 1)) != 0)
            {
                return false;
            }
            var bit = 0;
            while ((mask >> bit) != 1)
            {
                bit++;
            }
            if (!_data.TryGetValue(bit, out samples))
            {
                return false;
            }
            from = Math.Max(0, (int)_read("RP", 8));
            var to = (int)_read("RP", 9);
            if (from == 0 && to == 0)
            {
                to = samples.Length - 1;
            }
            to = Math.Min(to, samples.Length - 1);
            count = Math.Max(0, to - from + 1);
            return true;
        }

        /// <summary>
        /// Whole-number signals go as integers with factor 1; others as thousandths (factor 0.001) in text, floats in binary.
        /// </summary>
        private static bool NeedsScaling(double[] samples, int from, int count, out float factor)
        {
            for (var i = from; i < from + count; i++)
            {
                if (samples[i] != Math.Floor(samples[i]))
                {
                    factor = 0.001f;
                    return true;
                }
            }
            factor = 1.0f;
            return false;
        }

        #endregion
    }
}
