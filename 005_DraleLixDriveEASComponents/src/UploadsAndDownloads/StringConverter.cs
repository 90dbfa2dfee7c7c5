/*
 * Converts between strings and numeric or boolean values using the invariant culture, so text
 * exchanged with a drive reads the same whatever the thread's culture is. The hex parsers first
 * strip a 0x or 0X prefix through NormalizeHexString, because NumberStyles.HexNumber rejects that
 * prefix. HexToDecimal is the lenient path: it accepts 0x-prefixed, H-suffixed or plain decimal
 * text and turns any failure into 0. The ToString overloads give the matching output side.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraleLix.Drive.EASComponents.UploadsAndDownloads
{
    /// <summary>
    /// We should use InvariantCulture in
    /// every place that the string culture parameters(first culture) changes.
    /// This is a good sample for this situation
    /// </summary>
    public static class StringConverter
    {
        #region bool

        static public bool TryParseBool(string str, out bool val)
        {
            return bool.TryParse(str, out val);
        }

        #endregion

        #region short

        static public short ParseHexInt16(string str)
        {
            str = NormalizeHexString(str);

            // HexNumber fills the bits directly, so "FFFF" gives -1 rather than overflowing;
            // "0x1A" arrives here as "1A" and gives 26.
            return Int16.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        #endregion

        #region ushort

        static public ushort ParseUint16(string str)
        {
            // NumberStyles.Any with the invariant culture accepts group separators and surrounding
            // whitespace, so " 1,000 " gives 1000; a value above 65535 throws OverflowException.
            return ushort.Parse(str, NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        #endregion


        #region int

        static public bool TryParseInt32(string str, out int val)
        {
            return Int32.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
        }

        static public int ParseHexInt32(string str)
        {
            str = NormalizeHexString(str);

            return Int32.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        #endregion

        #region uint
        static public uint ParseUint32(string str)
        {
            return uint.Parse(str, NumberStyles.Any, CultureInfo.InvariantCulture);
        }       


        /// <summary>
        /// Converts the given string to decimal
        /// 0x 25 = 37
        /// 25h = 37
        /// 37 = 37
        /// Returns 0 if the conversion fails
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        static public uint HexToDecimal(string val)
        {
            if (string.IsNullOrEmpty(val))
                return 0;
            try
            {
                // Only a lowercase 0x prefix is taken here; "0x25" parses "25" as hex, giving 37.
                if (val.IndexOf("0x") == 0)
                {
                    return
                        UInt32.Parse(val.Substring(2), NumberStyles.HexNumber);
                }
                else
                    if (val.IndexOfAny("0123456789ABCDEF".ToCharArray()) != -1 && val.ToUpper().LastIndexOf('H') == val.Length - 1)
                    {
                        if (val.IndexOfAny("QWRTYUIOPSGJKLZXVNM_".ToCharArray()) == -1 || val.IndexOf(' ') == -1)
                            return UInt32.Parse(val.Remove(val.Length - 1), NumberStyles.HexNumber);
                    }
                // Anything not matched above is read as decimal; any parse failure, such as "GH",
                // lands in the catch and returns 0, so a caller cannot tell failure from a real
                // zero.
                return UInt32.Parse(val);
            }
            catch { return 0; }
        }

        #endregion

        #region long

        static public bool TryParseInt64(string str, out long val)
        {
            return Int64.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// The funciton removes the first 2 characters if it is 0x or 0X
        /// always return a string without 0x
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        static public string NormalizeHexString(string str)
        {
            // A null str throws a NullReferenceException here, because StartsWith is called on it.
            if (!str.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
                return str;
            return str.Substring(2);
        }

        #endregion

        #region ToString

        static public string ToString(Int16 val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        static public string ToString(UInt16 val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        static public string ToString(Int32 val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        static public string ToString(UInt32 val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant formatting keeps '.' as the decimal separator, so 1.5 becomes "1.5" under any
        /// thread culture.
        /// </summary>
        static public string ToString(double val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        static public string ToString(bool val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        static public string ToString(char val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        static public string ToString(byte val, string format)
        {
            // format is a .NET numeric format string; "X2" turns 10 into "0A".
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        static public string ToString(ushort val, string format)
        {
            return val.ToString(format, CultureInfo.InvariantCulture);
        }
        #endregion
    }
}
