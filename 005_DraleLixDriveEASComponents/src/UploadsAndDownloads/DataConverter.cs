using System;
using System.Globalization;
using System.Linq;

namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// Conversions between drive memory images, hex text and numbers used by the upload and
    /// download workers, the readers and the writers.
    /// </summary>
    public static class DataConverter
    {
        #region Hex Text

        /// <summary>
        /// Converts hex text, two digits per byte in memory order (e.g. "1A2B" gives 0x1A, 0x2B),
        /// into bytes. White space is ignored; an odd number of digits or a non-hex character
        /// throws a FormatException.
        /// </summary>
        public static byte[] ConvertFromHexBinFormatToByteArray(string hexText)
        {
            return Convert.FromHexString(string.Concat(hexText.Where(c => !char.IsWhiteSpace(c))));
        }

        /// <summary>
        /// Converts bytes into upper-case hex text, two digits per byte in memory order
        /// </summary>
        public static string ConvertFromBinHexFormat(byte[] data)
        {
            return Convert.ToHexString(data);
        }

        #endregion

        #region Checksum

        /// <summary>
        /// The 16-bit checksum of a memory image. This is the one place that decides it:
        /// for Gold and Titan (isSimplIQ false) it is the DL packets' checksum of the image's
        /// little-endian words (an odd last byte counts as a low byte); for SimplIQ it is the
        /// 16-bit sum of the bytes.
        /// </summary>
        public static ushort CalcCheckSum(byte[] data, bool isSimplIQ)
        {
            if (isSimplIQ)
            {
                ushort sum = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    sum += data[i];
                }
                return sum;
            }
            ushort[] words = new ushort[(data.Length + 1) / 2];
            Buffer.BlockCopy(data, 0, words, 0, data.Length);
            return CmdBuilder.CalculateChecksum(words, (uint)words.Length);
        }

        #endregion

        #region Byte Order

        /// <summary>
        /// Swaps the two 16-bit halves of a 32-bit value: 0x11223344 gives 0x33441122
        /// </summary>
        public static uint InvertSwap_4(uint value)
        {
            return (value << 16) | (value >> 16);
        }

        /// <summary>
        /// Swaps the two 16-bit halves of a 32-bit value
        /// </summary>
        public static int InvertSwap_4(int value)
        {
            return unchecked((int)InvertSwap_4((uint)value));
        }

        /// <summary>
        /// Swaps the two 2-byte halves of every 4 bytes: 11 22 33 44 gives 33 44 11 22. A tail
        /// shorter than 4 bytes is kept as it is.
        /// </summary>
        public static byte[] InvertSwap_4(byte[] data)
        {
            byte[] result = (byte[])data.Clone();
            for (int i = 0; i + 3 < result.Length; i += 4)
            {
                result[i] = data[i + 2];
                result[i + 1] = data[i + 3];
                result[i + 2] = data[i];
                result[i + 3] = data[i + 1];
            }
            return result;
        }

        /// <summary>
        /// Reverses the byte order of a 32-bit value: 0x11223344 gives 0x44332211
        /// </summary>
        public static uint convertBig2LittelEndian(uint value)
        {
            return ((value & 0x000000FF) << 24) | ((value & 0x0000FF00) << 8) |
                   ((value & 0x00FF0000) >> 8) | ((value & 0xFF000000) >> 24);
        }

        /// <summary>
        /// Reverses the byte order of a 32-bit value
        /// </summary>
        public static int convertBig2LittelEndian(int value)
        {
            return unchecked((int)convertBig2LittelEndian((uint)value));
        }

        /// <summary>
        /// Reverses the byte order of a 16-bit value: 0x1122 gives 0x2211
        /// </summary>
        public static ushort convertBig2LittelEndian(ushort value)
        {
            return (ushort)((value << 8) | (value >> 8));
        }

        #endregion

        #region Parsing

        /// <summary>
        /// Parses a drive reply in any of its number formats: decimal ("37"), "0x" hex ("0x25")
        /// or hex with a trailing h ("25h"). Throws a FormatException on anything else.
        /// </summary>
        public static uint ParseAnyFormatToUint(string value)
        {
            if (value == null)
            {
                throw new FormatException("Empty value");
            }
            string text = value.Trim();
            uint result;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (uint.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out result))
                    return result;
            }
            else if (text.EndsWith("h", StringComparison.OrdinalIgnoreCase))
            {
                if (uint.TryParse(text.Substring(0, text.Length - 1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out result))
                    return result;
            }
            else if (uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            throw new FormatException("Cannot parse the value " + value);
        }

        #endregion
    }
}
