/*
 * Static helpers for text: character replacement, name comparison, number parsing in decimal and
 * hex, culture-independent formatting, Windows path building and checking, and cutting strings at
 * delimiter characters. Most parse and format methods pass a NumberStyles value and
 * CultureInfo.InvariantCulture to the framework's own Parse, TryParse and ToString, so results do
 * not depend on regional settings; the hex variants first drop a leading "0x" through
 * NormalizeHexString. On bad text HexToDecimal, ParseDouble, ParseEnumCheck and
 * ParseStringToIntWithDefaultValue return 0, NaN, null or a default, where the other Parse methods
 * throw. Path helpers work through System.Uri, Path and Directory, and two methods call kernel32.
 * The class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;


namespace DraleLix.Drive.EASComponents.Utils
{
	/// <summary>
	/// A set of helper functions for strings
	/// </summary>
	public static class StringHelper
	{

        /// <summary>
        /// change replace restrictid character for configeration file 
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string ReplaceRestrictedCharacters(string source)
        {
            // Each of the eight characters is replaced by '_' in turn, starting from source;
            // "v1.2/a-b" becomes "v1_2_a_b". source must not be null, since the first Replace runs
            // on it.
            char[] restrictedChars = new char[] { '.', '/', '\\', ',', ':', '?', '!', '-' };
            return restrictedChars.Aggregate(source, (current, t) => current.Replace(t, '_'));
        }


        /// <summary>
        /// comper the husms file name to configeration name
        /// </summary>
        /// <param name="nameComposite"></param>
        /// <param name="nameSimple"></param>
        /// <returns></returns>
        public static bool CompareCompositeNameFirstPart(string nameComposite, string nameSimple)
        {
            if (nameComposite == null || nameSimple == null)
            {
                return false;
            }
            // Split always returns at least one element, so sa[0] is the text before the first
            // space, or the whole string if there is none. Equals is ordinal and case-sensitive:
            // "Drive 2" matches "Drive" but not "drive".
            string[] sa = nameComposite.Split(' ');
            if (nameSimple.Equals(sa[0]))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Convert string to decimal unsigned var.
        /// </summary>
        public static uint HexToDecimal(string val)
        {
            // Null or empty text, and any text that fails to parse, give 0, so a result of 0 does
            // not tell "0" apart from bad input.
            if (string.IsNullOrEmpty(val))
            {
                return 0;
            }

            try
            {
                // Only a lowercase "0x" at the very start takes this path: "0x1F" gives 31, while
                // "0x" alone leaves an empty string that fails to parse and returns 0.
                if (val.IndexOf("0x") == 0)
                {
                    return (uint.Parse(val.Substring(2), System.Globalization.NumberStyles.HexNumber));
                }

                // The trailing-'H' form is used when the text has a digit or an uppercase A–F and
                // its last character is 'H', unless it contains both one of the listed letters (or
                // '_') and a space. Example: "1FH" drops the 'H' and gives 31.
                if ((val.IndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', 
                          '6', '7', '8', '9','A', 'B', 'C', 'D','E','F' }) != -1))
                {
                    if ((val.LastIndexOf('H') == (val.Length - 1)))
                    {
                        if (val.IndexOfAny(new char[] { 'Q', 'W', 'R', 'T', 'Y', 'U', 'I', 'O', 'P',
                         'S', 'G', 'J', 'K', 'L','Z', 'X', 'V', 'N', 'M', '_' }) == -1 || val.IndexOf(' ') == -1)
                        {
                            return (uint.Parse(val.Remove(val.Length - 1), System.Globalization.NumberStyles.HexNumber));
                        }
                    }
                }
                // Everything else is parsed as plain decimal with the current culture: "255" gives
                // 255, while "1fh", "-5" and "ZZ" throw inside the try and return 0.
                return (uint.Parse(val));
            }
            catch
            {
                return 0;
            }
        }

        public static string ToUpper(string val)
        {
            // null passes through unchanged; other text is mapped with the invariant culture, so
            // the result does not vary with the machine's regional settings.
            if (val == null)
            {
                return val;
            }

            return val.ToUpper(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same null pass-through and invariant mapping as ToUpper.
        /// </summary>
        public static string ToLower(string val)
        {
            if (val == null)
            {
                return val;
            }

            return val.ToLower(CultureInfo.InvariantCulture);
        }

        public static string MakeFullToolName(string target, string tool)
        {
            // Concatenation turns a null part into an empty one, so a null target gives "-tool".
            return target + "-" + tool;
        }

        public static bool IsAbsolutePath(string path)
        {
            // Path.IsPathRooted also returns true for a path such as "\dir" that starts with a
            // separator but has no drive letter.
            return Path.IsPathRooted(path);
        }

        //it works if there is a file in absRoot
        public static string MakeRelativePath(string absRoot, string absPath)
        {
            if (!IsAbsolutePath(absRoot) || !IsAbsolutePath(absPath))
            {
                throw new ApplicationException("Invalid path!");
            }

            // Both arguments must be rooted, or an ApplicationException is thrown. A root without
            // a trailing separator is taken as a file, so its last segment is not part of the
            // base: root "C:\a\b.txt" and path "C:\a\c\d.txt" give "c/d.txt". The result uses '/'
            // separators and stays URI-escaped except for "%20", which becomes a space again.
            Uri root = new Uri(absRoot);
            Uri path = new Uri(absPath);
            string relPath = root.MakeRelativeUri(path).ToString();

            return relPath.Replace("%20", " ");
        }

        //if absRoot is a path to file, removes a <<filename>> part 
        public static string MakeAbsolutePath(string absRoot, string relPath)
        {
            // absRoot must be rooted and relPath must not be, or an ApplicationException is
            // thrown.
            if (!IsAbsolutePath(absRoot) || IsAbsolutePath(relPath))
            {
                throw new ApplicationException("Invalid path!");
            }

            Uri root = new Uri(absRoot);
            // The relative part is resolved like a URL against root, so root "C:\a\b.txt" with
            // "c/d.txt" gives "C:\a\c\d.txt"; LocalPath turns the URI back into a local path.
            Uri path = new Uri(root, relPath);
            string absPath = path.LocalPath;

            return absPath.Replace("%20", " ");
        }

        public static string ApplicationFolder()
        {
            // GetExecutingAssembly returns the assembly that contains this code, so the folder is
            // where this library's file lies, which need not be the folder of the program that
            // loaded it.
            string folder = Assembly.GetExecutingAssembly().Location;
            DirectoryInfo dir = new DirectoryInfo(folder).Parent;
            if (dir == null)
            {
                return "";
            }
            // The result ends with a backslash, ready for a file name to be appended; a location
            // with no parent gives an empty string.
            return dir.FullName + "\\";
        }

        public static bool CheckFolderPath(string path, bool checkExists, bool create)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // Only paths that start with a letter and then ':' pass; a UNC or relative path
            // returns false before the file system is touched.
            if (path.Length < 2)
            {
                return false;
            }

            if (!char.IsLetter(path[0]))
            {
                return false;
            }

            if (path[1] != ':')
            {
                return false;
            }

            bool exists = Directory.Exists(path);
            // checkExists without create just reports whether the folder exists.
            if (checkExists && !create)
            {
                return exists;
            }

            // With create set, a missing folder is created and the result is whether it exists
            // afterwards; CreateDirectory errors are not caught and reach the caller. With neither
            // flag set, or with create on a folder that already exists, the result is true.
            if (create && !exists)
            {
                Directory.CreateDirectory(path);

                return (Directory.Exists(path));
            }

            return true;
        }

        public static string CombineFolders(string first, string second)
        {
            // Null or empty input throws, and callers that catch it must catch
            // NullReferenceException.
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second))
            {
                throw new NullReferenceException("Invalid folders!");
            }

            // Joins with one backslash at the seam: "C:\a\" + "\b" and "C:\a" + "b" both give
            // "C:\a\b". Only one character on each side is checked, so doubled separators beyond
            // that pass through.
            if (first[first.Length - 1] == '\\')
            {
                if (second[0] == '\\')
                {
                    return (first.Substring(0, first.Length - 1) + second);
                }
                else
                {
                    return (first + second);
                }
            }

            if (second[0] == '\\')
            {
                return first + second;
            }

            return (first + '\\' + second);
        }

        public static bool IsContainInvalidPathChar(string path)
        {
            char[] c = Path.GetInvalidPathChars();

            int index = path.IndexOfAny(c);

            return (index != -1);
        }

        public static bool IsContainInvalidFileNameChar(string filename)
        {
            char[] c = Path.GetInvalidFileNameChars();

            int index = filename.IndexOfAny(c);

            return (index != -1);
        }

        public static bool IsIllegalFileName(string path)
        {
            // Separators are legal in paths but invalid in file names, so the whole path is
            // checked for path characters and only the last segment, taken by Path.GetFileName,
            // for file-name characters.
            if (IsContainInvalidPathChar(path))
            {
                return true;
            }

            string filename = Path.GetFileName(path);
            if (IsContainInvalidFileNameChar(filename))
            {
                return true;
            }

            return false;
        }

        // path- LongFileName
        // retVal = ShortFolderName and LongFileName
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)]
     string path,
            [MarshalAs(UnmanagedType.LPTStr)]
     StringBuilder shortPath,
            int shortPathLength);

        // path- ShortFileName
        // retVal = LongFolderName and ShortFileName
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetLongPathName(
    [MarshalAs(UnmanagedType.LPTStr)]
     string path,
    [MarshalAs(UnmanagedType.LPTStr)]
     StringBuilder longPath,
    int shortPathLength);

        /// <summary>
        /// The three-argument call resolves to the kernel32 declaration above. The 255-character
        /// buffer bounds the result and the returned count is not checked, so a call that writes
        /// nothing gives an empty string.
        /// </summary>
        public static string GetShortPathName(string path)
        {
            StringBuilder shortPath = new StringBuilder(255);
            GetShortPathName(path, shortPath, 255);

            return shortPath.ToString();
        }

        /// <summary>
        /// Same buffer size and unchecked count as GetShortPathName, using the kernel32 long-name
        /// conversion.
        /// </summary>
        public static string GetLongPathName(string path)
        {
            StringBuilder longPath = new StringBuilder(255);
            GetLongPathName(path, longPath, 255);

            return longPath.ToString();
        }

        #region Parse datatypes

        public static bool ParseBool(string str)
        {
            // bool.Parse accepts "True" or "False" in any case and with surrounding whitespace,
            // and throws for anything else.
            return bool.Parse(str);
        }

        public static bool TryParseBool(string str, out bool val)
        {
            return bool.TryParse(str, out val);
        }

        public static byte ParseByte(string str)
        {
            // NumberStyles.Any accepts thousands separators, currency symbols, exponents,
            // parentheses and a decimal point with a zero fraction, so "1,000" parses to 1000 in
            // the wider types. The value must still fit the type: "(5)" is -5 and throws
            // OverflowException for byte.
            return byte.Parse(str, NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        public static bool TryParseByte(string str, out byte val)
        {
            return byte.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
        }

        public static byte ParseHexByte(string str)
        {
            // NumberStyles.HexNumber does not accept a "0x" prefix, so it is stripped first;
            // "0x1f" and "1F" both give 31.
            str = NormalizeHexString(str);
            return byte.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static bool TryParseHexByte(string str, out byte val)
        {
            str = NormalizeHexString(str);
            return byte.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
        }

        public static sbyte ParseSbyte(string str)
        {
            return sbyte.Parse(str, NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        public static bool TryParseSbyte(string str, out sbyte val)
        {
            return sbyte.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
        }

        public static sbyte ParseHexSbyte(string str)
        {
            str = NormalizeHexString(str);
            // Hex digits fill the type's bits as two's complement, so "FF" gives -1 here, and
            // "FFFF" gives -1 from ParseHexInt16.
            return sbyte.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static bool TryParseHexSbyte(string str, out sbyte val)
        {
            str = NormalizeHexString(str);
            return sbyte.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
        }

        /// <summary>
        /// Declared as an extension method, so it can also be called as text.ParseInt16();
        /// ParseInt32 and ParseFloat are declared the same way.
        /// </summary>
        public static short ParseInt16(this string str)
        {
            return short.Parse(str, NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        public static bool TryParseInt16(string str, out short val)
        {
            return short.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
        }

        public static short ParseHexInt16(string str)
        {
            str = NormalizeHexString(str);
            return short.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static bool TryParseHexInt16(string str, out short val)
        {
            str = NormalizeHexString(str);
            return short.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
        }

        public static ushort ParseUint16(string str)
        {
            return ushort.Parse(str, NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        public static bool TryParseUint16(string str, out ushort val)
        {
            return ushort.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
        }

        public static ushort ParseHexUint16(string str)
        {
            str = NormalizeHexString(str);
            return ushort.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static bool TryParseHexUint16(string str, out ushort val)
        {
            str = NormalizeHexString(str);
            return ushort.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
        }

        public static int ParseInt32(this string str)
        {
            return int.Parse(str, NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        public static bool TryParseIntegerInt32(string str, out int val)
        {
            // NumberStyles.Integer allows only whitespace and a leading sign, so "1,000" and "1e3"
            // fail here but succeed in TryParseInt32.
            return int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out val);
        }

        public static bool TryParseInt32(string str, out int val)
        {
            return int.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
        }


        public static int ParseHexInt32(string str)
        {
            str = NormalizeHexString(str);
            return int.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static bool TryParseHexInt32(string str, out int val)
        {
            str = NormalizeHexString(str);
            return int.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
        }

        public static uint ParseUint32(string str)
        {
            return uint.Parse(str, NumberStyles.Any, CultureInfo.InvariantCulture);
        }
        
        public static bool TryParseUint32(string str, out uint val)
        {
            return uint.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
        }

        public static uint ParseHexUint32(string str)
        {
            str = NormalizeHexString(str);
            return uint.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static bool TryParseHexUint32(string str, out uint val)
        {
            str = NormalizeHexString(str);
            return uint.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
        }

        public static long ParseInt64(string str)
        {
            return long.Parse(str, NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        public static bool TryParseInt64(string str, out long val)
        {
            return long.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
        }

        public static long ParseHexInt64(string str)
        {
            str = NormalizeHexString(str);
            return long.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static bool TryParseHexInt64(string str, out long val)
        {
            str = NormalizeHexString(str);
            return long.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
        }

        public static ulong ParseUint64(string str)
        {
            return ulong.Parse(str, NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        public static bool TryParseUint64(string str, out ulong val)
        {
            return ulong.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
        }

        public static ulong ParseHexUint64(string str)
        {
            str = NormalizeHexString(str);
            return ulong.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static bool TryParseHexUint64(string str, out ulong val)
        {
            str = NormalizeHexString(str);
            return ulong.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
        }

        public static float ParseFloat(this string str)
        {
            return float.Parse(str, NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        public static bool TryParseFloat(string str, out float val)
        {
            return float.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
        }

        public static bool TryParseFloat(string str, NumberStyles style, out float val)
        {
            return float.TryParse(str, style, CultureInfo.InvariantCulture, out val);
        }

        public static bool IsExponent(string str)
        {
            // Any 'E' or 'e' counts, so hex text such as "1E" or a word such as "Test" also
            // returns true; str must not be null.
            str = str.ToUpper();
            if (str.IndexOf('E') < 0)
            {
                return false;
            }

            return true;
        }

        public static double ParseDouble(string str)
        {
            double val;
            // Failure returns double.NaN instead of throwing, so callers test with double.IsNaN;
            // the text "NaN" itself also yields NaN.
            if (double.TryParse(str,  NumberStyles.Any, CultureInfo.InvariantCulture, out val))
            {
                return val;
            }

            return double.NaN;
        }

        public static bool TryParseDouble(string str, out double val)
        {
            return (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val));
        }

        public static object ParseEnum(Type type, string str)
        {
            // Enum.Parse accepts a member name, a comma-separated list of names or a numeric
            // string, and throws for anything else.
            return Enum.Parse(type, str);
        }

        /// <summary>
        /// The flag is passed as Enum.Parse's third argument, which makes the match ignore case
        /// when true.
        /// </summary>
        public static object ParseEnum(Type type, string str, bool caseSensitive)
        {
            return Enum.Parse(type, str, caseSensitive);
        }

        public static object ParseEnumCheck(Type type, string str)
        {
            // Enum.IsDefined with a string matches member names exactly and case-sensitively, so a
            // numeric string or a name in another case returns null rather than a value.
            if (Enum.IsDefined(type, str))
            {
                return Enum.Parse(type, str);
            }

            return null;
        }

        public static string NormalizeHexString(string str)
        {
            // The prefix match ignores case, so "0X1F" is accepted too; only one prefix is
            // removed, and str must not be null.
            if (str.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
            {
                return str.Substring(2);
            }

            return str;
        }

        #endregion

        #region ToString conversions

        public static string ToString(char val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(byte val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(byte val, string format)
        {
            return val.ToString(format,CultureInfo.InvariantCulture);
        }

        public static string ToString(byte[] arr)
        {
            // Each byte becomes the char with the same code, with no text encoding applied: {0x41,
            // 0x42} gives "AB".
            string resStr = string.Empty;
            for (int i = 0; i < arr.Length; i++)
                resStr +=  ToString((char)arr[i]);

            return resStr;
        }

        public static string ToString(byte[] arr, string format)
        {
            // Bytes are widened to ushort and formatted back to back with no separator: format
            // "X2" turns {0x0A, 0xFF} into "0AFF".
            string resStr = string.Empty;
            for (int i = 0; i < arr.Length; i++)
                resStr += ToString((ushort)arr[i],format);

            return resStr;
        }

        public static string ToString(sbyte val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(sbyte val, string format)
        {
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToString(short val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(short val, string format)
        {
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToString(ushort val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(ushort val, string format)
        {
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToString(int val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(int val, string format)
        {
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToString(uint val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(uint val, string format)
        {
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToString(long val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(long val, string format)
        {
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToString(ulong val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(ulong val, string format)
        {
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToString(float val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(float val, string format)
        {
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToString(decimal val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(decimal val, string format)
        {
            return val.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The invariant culture makes the output the same on every machine; ToString(1.5) gives
        /// "1.5" even where the local decimal separator is a comma.
        /// </summary>
        public static string ToString(double val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(double val, string format)
        {
            return val.ToString(format, CultureInfo.InvariantCulture);
        }


        public static string ToString(bool val)
        {
            return val.ToString(CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Finds content between two chars
        /// </summary>
        /// <param name="inputString">string to find</param>
        /// <param name="beginChar">begining char</param>
        /// <param name="endChar">end char</param>
        /// <returns>content between begin and end</returns>
        public static string Middle(this string inputString, char beginChar, char endChar)
        {
            // Takes the span from the first beginChar to the last endChar: "f(a(b)c)" with '(' and
            // ')' gives "a(b)c". If endChar comes before beginChar or right after it, length is
            // not positive and the result is empty.
            string resultString = string.Empty;

            int beginPosition = inputString.IndexOf(beginChar);

            if (beginPosition == -1)
            {
                return resultString;
            }

            int endPosition = inputString.LastIndexOf(endChar);

            if (endPosition == -1)
            {
                return resultString;
            }

            int length = endPosition - beginPosition - 1;

            if (length > 0)
            {
                resultString = inputString.Substring(beginPosition + 1, length);
            }

            return resultString;
        }

        /// <summary>
        /// Gets the content between two chars - first occurrence of them
        /// </summary>
        /// <param name="inputString">string to find</param>
        /// <param name="beginChar">begining char</param>
        /// <param name="endChar">end char</param>
        /// <returns>content between begin and end</returns>
        public static string GetSerialElement(this string inputString, char beginChar, char endChar)
        {
            string resultString = string.Empty;

            int beginPosition = inputString.IndexOf(beginChar);

            if (beginPosition == -1)
            {
                return resultString;
            }

            // The search for endChar starts after beginChar, so the span ends at the first closing
            // char: "f(a(b)c)" gives "a(b". Because endPosition is then past beginPosition, length
            // is at least 0.
            int endPosition = inputString.IndexOf(endChar, beginPosition + 1);

            if (endPosition == -1)
            {
                return resultString;
            }

            int length = endPosition - beginPosition - 1;

            resultString = inputString.Substring(beginPosition + 1, length);

            return resultString;
        }

        /// <summary>
        /// passes a string to another
        /// </summary>
        /// <param name="inputString">string to pass</param>
        /// <param name="passedString">sub-string to find</param>
        /// <returns>content after sub-string in the string</returns>
        public static string Pass(this string inputString, string passedString)
        {
            // The search is ordinal, so culture-specific matching does not apply. A sub-string
            // that does not occur gives an empty string.
            int beginPosition = inputString.IndexOf(passedString, StringComparison.Ordinal);
            if (beginPosition == -1)
            {
                return string.Empty;
            }
            // Only the first occurrence counts: "a=b=c".Pass("=") gives "b=c". An empty
            // passedString is found at 0, so the whole input comes back.
            return inputString.Substring(beginPosition + passedString.Length);
        }

        /// <summary>
        /// splits a string to sub-strings separating by a delimiter but not breaking in comment chars
        /// </summary>
        /// <param name="inputString">the given string</param>
        /// <param name="delimiter">the delimiter</param>
        /// <param name="commentChar">comment chars</param>
        /// <returns>a split strings</returns>
        public static string[] SplitWithComments(this string inputString, char delimiter, char commentChar)
        {
            List<string> splitString = new List<string>();
            bool inCommentField = false;
            int beginOfString = 0;

            int i;

            // commentChar toggles the quoted state and stays in the output, and delimiters inside
            // a pair are kept. With ',' and '"', the text a,"b,c",d splits into a, "b,c" and d.
            for (i = 0; i < inputString.Length; i++)
            {
                if (inputString[i] == commentChar)
                {
                    inCommentField = !inCommentField;
                }
                else if (inputString[i] == delimiter && !inCommentField)
                {
                    string s = inputString.Substring(beginOfString, i - beginOfString);
                    splitString.Add(s);
                    beginOfString = i + 1;
                }
            }

            {
                // The last segment is always added, so empty input gives one empty string and a
                // trailing delimiter gives a trailing empty entry; an unclosed commentChar leaves
                // the rest unsplit.
                string s = inputString.Substring(beginOfString, i - beginOfString);
                splitString.Add(s);
            }

            return splitString.ToArray();
        }

        /// <summary>
        /// counts how much times the character is applied in the string
        /// </summary>
        /// <param name="treatedString">string to count</param>
        /// <param name="character">the character</param>
        /// <returns>how much times the character is applied in the string</returns>
        public static int CharacterCount(this string treatedString, char character)
        {
            return CharacterCount(treatedString, character, treatedString.Length);
        }

        /// <summary>
        /// counts how much times the character is applied in the string - not going to the end of the string only to the specified position
        /// </summary>
        /// <param name="treatedString">string to count</param>
        /// <param name="character">the character</param>
        /// <param name="finishPosition">end position to stop condifer in the string</param>
        /// <returns>how much times the character is applied in the string not going to the end of the string</returns>
        public static int CharacterCount(this string treatedString, char character, int finishPosition)
        {
            int count = 0;

            // finishPosition is exclusive and must not exceed the string length: counting '.' in
            // "a.b.c" up to 3 gives 1.
            for (int i = 0; i < finishPosition; i++)
            {
                if (treatedString[i] == character)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// splits a string and trim every string sperateing by a specified delimiter charackter
        /// </summary>
        /// <param name="value">string to find</param>
        /// <param name="separator">the delimiter charackter</param>
        /// <returns>a string array that contains all the splited strings</returns>
        public static string[] SplitAndTrim(string value, params char[] separator)
        {
            // Null and empty both give a single empty string, as Split does for "". Example: " a ,
            // b " split on ',' gives "a" and "b".
            if (string.IsNullOrEmpty(value))
            {
                return new string[] { "" };
            }

            string[] splited = value.Split(separator);
            for (int nI = 0; nI < splited.Length; nI++)
            {
                splited[nI] = splited[nI].Trim();
            }

            return splited;
        }
        #endregion

        public static int ParseStringToIntWithDefaultValue(string s, int defaultVal = 0)
        {
            int val = defaultVal;
            if (!string.IsNullOrEmpty(s))
            {
                try
                {
                    // This TryParse uses the current culture and integer style, unlike the
                    // invariant NumberStyles.Any of ParseInt32. A failed TryParse sets val to 0,
                    // so defaultVal is written back: "abc" with default 5 gives 5, "42" gives 42.
                    if (!int.TryParse(s, out val))
                    {
                        val = defaultVal;
                    }
                }
                catch
                {
                    val = defaultVal;
                }
            }

            return val;
        }

        /// <summary>
        /// Return a string value 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ToString(object value)
        {
            string ret = string.Empty;
            // double and float are formatted with the invariant culture, so their decimal
            // separator is always '.'; other types use their own ToString, with the current
            // culture where it applies, and a null value throws at value.ToString().
            if (value is double)
            {
                ret = ((double)value).ToString(CultureInfo.InvariantCulture);
            }
            else if (value is float)
            {
                ret = ((float)value).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                ret = value.ToString();
            }
            return ret;
        }
	}
}
