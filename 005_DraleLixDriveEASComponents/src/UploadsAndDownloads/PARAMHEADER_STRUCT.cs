using System;

namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// The 6-byte header written before the SimplIQ parameters in flash. The field order is
    /// decided here, the same as the Gold header read at 0x90000: length (16-bit words), real_cs
    /// (the signature), cs (the checksum), each 16-bit field stored low byte first.
    /// </summary>
    public struct PARAMHEADER_STRUCT
    {
        /// <summary>
        /// The checksum of the parameters
        /// </summary>
        public ushort cs;

        /// <summary>
        /// The signature word
        /// </summary>
        public ushort real_cs;

        /// <summary>
        /// The length of the parameters in 16-bit words
        /// </summary>
        public ushort length;

        /// <summary>
        /// The header as it is written to the drive
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[6];
            BitConverter.GetBytes(length).CopyTo(bytes, 0);
            BitConverter.GetBytes(real_cs).CopyTo(bytes, 2);
            BitConverter.GetBytes(cs).CopyTo(bytes, 4);
            return bytes;
        }
    }
}
