using System;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Calculates the checksum of a user program image before it is downloaded; the drive checks
    /// the image against it after the CC= command.
    /// </summary>
    internal static class ProgramImgChecksumCalc
    {
        /// <summary>
        /// The checksum is decided here: the 32-bit sum of the image's 16-bit little-endian words
        /// (an odd last byte counts as a low byte). Fails on an empty image.
        /// </summary>
        public static bool CalcChecksum(byte[] fileData, out int checksum, out string error)
        {
            checksum = 0;
            if (fileData.Length == 0)
            {
                error = "The program image is empty";
                return false;
            }
            uint sum = 0;
            for (int i = 0; i < fileData.Length; i += 2)
            {
                uint word = fileData[i];
                if (i + 1 < fileData.Length)
                {
                    word |= (uint)fileData[i + 1] << 8;
                }
                sum = unchecked(sum + word);
            }
            checksum = unchecked((int)sum);
            error = null;
            return true;
        }
    }
}
