using System;
using System.Globalization;

namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// Builds the memory upload commands and converts their replies.
    /// </summary>
    internal static class UploadDownloadHelper
    {
        #region Upload Commands

        /// <summary>
        /// The Gold memory upload command, decided here: "LS#" followed by the decimal number
        /// (size &lt;&lt; 20) | address, i.e. the byte count (at most 255) in bits 20-27 and the
        /// address in bits 0-19, as CmdBuilder.GetSizeFromUploadCommand reads it back. The drive
        /// answers with hex text: 2 header bytes, the bytes, and one pad byte when the count is
        /// odd, each 16-bit word written high byte first.
        /// </summary>
        internal static string CreateGoldUploadCmd(uint address, ushort size)
        {
            uint value = ((uint)(size & 0xFF) << 20) | (address & 0xFFFFF);
            return "LS#" + value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The Titan memory upload command, decided here: "LB#" followed by the decimal numbers
        /// type,address,size,flag (flag 1 = reply with checksum), e.g. "LB#1,512,252,1". The
        /// drive answers in binary: the echo, CR, the 16-bit checksum of the payload (little
        /// endian, DataConverter.CalcCheckSum with isSimplIQ false), the bytes and ';'.
        /// </summary>
        internal static string CreateTitanUploadCmd(TitanUploadTypes type, uint address, ushort size, bool withChecksum)
        {
            return string.Format(CultureInfo.InvariantCulture, "LB#{0},{1},{2},{3}", (int)type, address, size, withChecksum ? 1 : 0);
        }

        #endregion

        #region Conversions

        /// <summary>
        /// Same as DataConverter.ConvertFromHexBinFormatToByteArray
        /// </summary>
        internal static byte[] ConvertFromHexBinFormatToByteArray(string hexText)
        {
            return DataConverter.ConvertFromHexBinFormatToByteArray(hexText);
        }

        /// <summary>
        /// Replaces hex text ("1F", "0x1F" or "1Fh") by its decimal text ("31"); text that is not
        /// hex becomes "0".
        /// </summary>
        internal static void HexStrToDecimal(ref string value)
        {
            string text = value == null ? string.Empty : value.Trim();
            if (text.EndsWith("h", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - 1);
            }
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }
            uint result;
            if (!uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out result))
            {
                result = 0;
            }
            value = result.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same as StringConverter.ParseUint32
        /// </summary>
        internal static uint ParseUint32(string value)
        {
            return StringConverter.ParseUint32(value);
        }

        #endregion
    }
}
