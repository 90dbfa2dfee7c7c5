using System;
using System.IO;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Reads a file that has no format of its own (a raw firmware image) as bytes
    /// </summary>
    class FileWithoutFormatReader
    {
        /// <summary>
        /// The bytes of the file after a successful Read
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Reads the whole file; false with the reason when it is missing, unreadable or empty
        /// </summary>
        public bool Read(string path, out string error)
        {
            Data = null;
            try
            {
                Data = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            if (Data.Length == 0)
            {
                error = "The file is empty";
                return false;
            }
            error = null;
            return true;
        }
    }
}
