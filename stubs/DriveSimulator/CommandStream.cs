// Stand-in drive (stubs/DriveSimulator): turns the bytes one link receives into commands for the interpreter and collects the replies.
using System;
using System.Collections.Generic;
using System.Text;

namespace DriveSimulator
{
    /// <summary>
    /// Per-connection input buffer. Bytes are first offered to the interpreter's RawInput hook;
    /// otherwise each command ends at CR (LF is ignored) and is run by Execute. Replies are
    /// Latin-1 strings: one char per byte.
    /// </summary>
    public class CommandStream
    {
        #region Fields

        private readonly DriveInterpreter _interpreter;
        private readonly List<byte> _pending = new List<byte>();

        #endregion

        #region Constructors

        public CommandStream(DriveInterpreter interpreter)
        {
            _interpreter = interpreter;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Adds received bytes and returns the reply bytes of every command they complete (maybe none).
        /// </summary>
        public byte[] Feed(byte[] data, int count)
        {
            for (var i = 0; i < count; i++)
            {
                _pending.Add(data[i]);
            }
            var replies = new List<byte>();
            while (_pending.Count > 0)
            {
                var hook = _interpreter.RawInput;
                if (hook != null)
                {
                    string rawReply;
                    var used = hook(_pending.ToArray(), _pending.Count, out rawReply);
                    if (used < 0)
                    {
                        break;
                    }
                    if (used > 0)
                    {
                        _pending.RemoveRange(0, Math.Min(used, _pending.Count));
                        if (rawReply != null)
                        {
                            replies.AddRange(Encoding.Latin1.GetBytes(rawReply));
                        }
                        continue;
                    }
                }
                var end = _pending.IndexOf(13);
                if (end < 0)
                {
                    break;
                }
                var command = Encoding.Latin1.GetString(_pending.GetRange(0, end).ToArray()).Replace("\n", "");
                _pending.RemoveRange(0, end + 1);
                if (command.Length == 0)
                {
                    continue;
                }
                replies.AddRange(Encoding.Latin1.GetBytes(_interpreter.Execute(command)));
            }
            return replies.ToArray();
        }

        #endregion
    }
}
