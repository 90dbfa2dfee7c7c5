/*
 * Holds one compiler message, made of its kind, text, source file, line and error code, and
 * formats it as a single display line. A Line of -1 and an ErrorCode of 0 count as unset, and
 * ToString leaves unset values out of the trailing parenthesis.
 */
using System.IO;

namespace DraleLix.Drive.EASComponents.DriveCompiler
{
    public class CompileResponse
    {
        public CompileResponse(int id)
        {
            Line = -1;
            Id = id;
        }
        public ResponseType Response { get; set; }
        public string Message { get; set; }
        public string Path { get; set; }
        public int Line { get; set; }
        public int ErrorCode { get; set; }

        public override string ToString()
        {
            var s = string.Empty;
            var errLine = string.Empty;

            if (Line != -1 && ErrorCode != 0)
            {
                errLine = string.Format(",(line={0}, ErrorCode={1})", Line, ErrorCode);
            }
            else if (Line != -1)
            {
                errLine = string.Format(",(line={0})", Line);
            }
            else if (ErrorCode != 0)
            {
                errLine = string.Format(",(ErrorCode={0})", ErrorCode);
            }

            if (Response == ResponseType.Error)
            {
                s = "Error: ";
            }
            if (string.IsNullOrEmpty(Path))
            {
                return string.Format("{0}  {1} {2}", s, Message, errLine);
            }
            // Only the file name of Path is shown, so "C:\src\a.c" prints as 'a.c'.
            return string.Format("{0} '{1}' {2} {3} ", s, ShortPath(Path), Message, errLine);
        }

        string ShortPath(string path)
        {
            return System.IO.Path.GetFileName(Path);
        }

        public object ExtraData { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public int Id { get; private set; }
    }
}
