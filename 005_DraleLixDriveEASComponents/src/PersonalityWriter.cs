/*
 * Rebuilds personality text files from a raw memory dump into one XML file. _data holds the dump
 * starting at text 1, and _bin5Data holds one flag bit per entry. Each WritePersonality overload
 * walks fifteen table-of-contents entries, slices each from _data by its offset from text 1, and
 * then either copies the bytes as characters or unzips them, depending on that entry's bit. The NG
 * overload uses the flag bytes as given; the Titan overload first decodes them from hex text and
 * hands each entry to AddNode. Both return false when the output file is not seen on disk after
 * writing.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;

namespace DraleLix.Drive.EASComponents
{
    class PersonalityWriter
    {
        string _path = null;
        byte[] _data = null;
        byte[] _bin5Data = null;
        NG_TOC _ngToc;
        Titan_TOC _titanToc;

        /// <summary>
        /// The constructor only stores its arguments. The Titan overload later replaces _bin5Data
        /// with its decoded bytes, so it expects the hex-text form on entry.
        /// </summary>
        public PersonalityWriter(string path, byte[] data, byte[] bin5Data)
        {
            _path = path;
            _data = data;
            _bin5Data = bin5Data;
        }

        public bool WritePersonality(string ver, NG_TOC toc)
        {
            _ngToc = toc;
            // BitArray numbers bits from the least significant bit of the first byte, so bit 8 is
            // the lowest bit of the second byte. For example, a first byte of 0x05 sets bits 0 and
            // 2, so text 1 and text 3 are copied raw while texts 2 and 4 to 8 are unzipped.
            BitArray bits = new BitArray(_bin5Data);

            using XmlTextWriter writer = new XmlTextWriter(_path, Encoding.Default);

            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            string str = string.Empty;
            writer.WriteStartElement("ROOT");
            // The version string goes first as a plain element. Each entry below becomes an
            // element with a Name attribute giving its file path and with the text as content.
            writer.WriteElementString("version", ver);

            byte[] fileContent;

            /* 1	Text 1	--	Version Number */
            if (_ngToc.lenOFtext1 != 0 && _ngToc.lenOFtext1 != 0xFFFF)
            {
                // A set bit means the entry is stored as plain bytes, and a clear bit means it is
                // a zip archive to unpack. A length of 0 or 0xFFFF skips the read and leaves str
                // empty, but the element below is still written.
                if (bits.Get(0))
                {
                    // Offsets are taken relative to text 1 because _data begins there, so text 1
                    // is always read from offset 0.
                    str = UploadMemoryPartToString(_ngToc.startOFtext1 - _ngToc.startOFtext1, _ngToc.lenOFtext1);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext1 - _ngToc.startOFtext1, _ngToc.lenOFtext1);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement("version.h");
            writer.WriteAttributeString("Name", "version.h");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 2	Text 2	--	MENEM_TAB.H */
            str = string.Empty;
            // The reset of str just above is needed before every entry; without it a skipped entry
            // would repeat the previous entry's text.
            if (_ngToc.lenOFtext2 != 0 && _ngToc.lenOFtext2 != 0xFFFF)
            {
                if (bits.Get(1))
                {
                    // Example: startOFtext1 0x100 and startOFtext2 0x180 give offset 0x80, so
                    // lenOFtext2 bytes are taken from _data starting at index 0x80.
                    str = UploadMemoryPartToString(_ngToc.startOFtext2 - _ngToc.startOFtext1, _ngToc.lenOFtext2);
                }
                else
                {
                    // If the slice runs past the end of _data, UploadMemoryPart returns null, and
                    // ExtractToString then throws when it builds a MemoryStream from null, which
                    // ends the whole method.
                    fileContent = UploadMemoryPart(_ngToc.startOFtext2 - _ngToc.startOFtext1, _ngToc.lenOFtext2);
                    str = ExtractToString(fileContent);
                }
            }
            // Element names are fixed by position, not taken from the data; the Name attribute
            // carries a relative path with a backslash separator.
            writer.WriteStartElement("MenemTab.h");
            writer.WriteAttributeString("Name", @"DspCompiler\MenemTab.h");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 3	Text 3	--	OPCOD.H */
            str = string.Empty;

            if (_ngToc.lenOFtext3 != 0 && _ngToc.lenOFtext3 != 0xFFFF)
            {
                // The bit index is always the entry number minus one, so text 3 is governed by bit
                // 2.
                if (bits.Get(2))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext3 - _ngToc.startOFtext1, _ngToc.lenOFtext3);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext3 - _ngToc.startOFtext1, _ngToc.lenOFtext3);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement("OpCod.h");
            writer.WriteAttributeString("Name", @"DspCompiler\OpCod.h");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 4	Text 4	--	Sys_Funcs.h */
            str = string.Empty;

            if (_ngToc.lenOFtext4 != 0 && _ngToc.lenOFtext4 != 0xFFFF)
            {
                if (bits.Get(3))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext4 - _ngToc.startOFtext1, _ngToc.lenOFtext4);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext4 - _ngToc.startOFtext1, _ngToc.lenOFtext4);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement("Sys_Funcs.h");
            writer.WriteAttributeString("Name", @"DspCompiler\Sys_Funcs.h");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 5	Text 5	--	FLAGS.H */
            str = string.Empty;
            if (_ngToc.lenOFtext5 != 0 && _ngToc.lenOFtext5 != 0xFFFF)
            {
                if (bits.Get(4))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext5 - _ngToc.startOFtext1, _ngToc.lenOFtext5);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext5 - _ngToc.startOFtext1, _ngToc.lenOFtext5);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement("Flags.h");
            writer.WriteAttributeString("Name", @"DspCompiler\Flags.h");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 6	Text 6	--	Vectors.ini */
            str = string.Empty;
            if (_ngToc.lenOFtext6 != 0 && _ngToc.lenOFtext6 != 0xFFFF)
            {
                if (bits.Get(5))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext6 - _ngToc.startOFtext1, _ngToc.lenOFtext6);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext6 - _ngToc.startOFtext1, _ngToc.lenOFtext6);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement("Vectors.ini");
            writer.WriteAttributeString("Name", "Vectors.ini");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 7	Text 7	--	CompilerSetup.ini */
            str = string.Empty;
            if (_ngToc.lenOFtext7 != 0 && _ngToc.lenOFtext7 != 0xFFFF)
            {
                if (bits.Get(6))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext7 - _ngToc.startOFtext1, _ngToc.lenOFtext7);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext7 - _ngToc.startOFtext1, _ngToc.lenOFtext7);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement("CompilerSetup.ini");
            writer.WriteAttributeString("Name",@"DspCompiler\CompilerSetup.ini");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 8	Text 8 */
            str = string.Empty;
            if (_ngToc.lenOFtext8 != 0 && _ngToc.lenOFtext8 != 0xFFFF)
            {
                if (bits.Get(7))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext8 - _ngToc.startOFtext1, _ngToc.lenOFtext8);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext8 - _ngToc.startOFtext1, _ngToc.lenOFtext8);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement("Text_10");
            writer.WriteAttributeString("Name", "Text 10");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 9	Text 9 */
            str = string.Empty;
            // Bits 8 to 14 come from the second flag byte. Once an entry from 9 onward has a
            // usable length, _bin5Data needs at least two bytes, or bits.Get throws
            // ArgumentOutOfRangeException.
            if (_ngToc.lenOFtext9 != 0 && _ngToc.lenOFtext9 != 0xFFFF)
            {
                if (bits.Get(8))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext9 - _ngToc.startOFtext1, _ngToc.lenOFtext9);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext9 - _ngToc.startOFtext1, _ngToc.lenOFtext9);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement("Text9");
            writer.WriteAttributeString("Name", "Text9");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 10	Text 10 */
            str = string.Empty;
            if (_ngToc.lenOFtext10 != 0 && _ngToc.lenOFtext10 != 0xFFFF)
            {
                if (bits.Get(9))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext10 - _ngToc.startOFtext1, _ngToc.lenOFtext10);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext10 - _ngToc.startOFtext1, _ngToc.lenOFtext10);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement("Text10");
            writer.WriteAttributeString("Name", "Text10");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 11*/
            str = string.Empty;
            if (_ngToc.lenOFtext11 != 0 && _ngToc.lenOFtext11 != 0xFFFF)
            {
                if (bits.Get(10))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext11 - _ngToc.startOFtext1, _ngToc.lenOFtext11);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext11 - _ngToc.startOFtext1, _ngToc.lenOFtext11);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement(@"Text11");
            writer.WriteAttributeString("Name", "Text11");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 12 Text12*/
            str = string.Empty;
            if (_ngToc.lenOFtext12 != 0 && _ngToc.lenOFtext12 != 0xFFFF)
            {
                if (bits.Get(11))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext12 - _ngToc.startOFtext1, _ngToc.lenOFtext12);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext12 - _ngToc.startOFtext1, _ngToc.lenOFtext12);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement(@"Text12");
            writer.WriteAttributeString("Name", "Text12");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 13 Text13*/
            str = string.Empty;
            if (_ngToc.lenOFtext13 != 0 && _ngToc.lenOFtext13 != 0xFFFF)
            {
                if (bits.Get(12))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext13 - _ngToc.startOFtext1, _ngToc.lenOFtext13);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext13 - _ngToc.startOFtext1, _ngToc.lenOFtext13);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement(@"Text13");
            writer.WriteAttributeString("Name", "Text13");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 14 Text14*/
            str = string.Empty;
            if (_ngToc.lenOFtext14 != 0 && _ngToc.lenOFtext14 != 0xFFFF)
            {
                if (bits.Get(13))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext14 - _ngToc.startOFtext1, _ngToc.lenOFtext14);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext14 - _ngToc.startOFtext1, _ngToc.lenOFtext14);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement(@"Text14");
            writer.WriteAttributeString("Name", "Text14");
            writer.WriteString(str);
            writer.WriteEndElement();

            /* 15 Text15*/
            str = string.Empty;
            if (_ngToc.lenOFtext15 != 0 && _ngToc.lenOFtext15 != 0xFFFF)
            {
                if (bits.Get(14))
                {
                    str = UploadMemoryPartToString(_ngToc.startOFtext15 - _ngToc.startOFtext1, _ngToc.lenOFtext15);
                }
                else
                {
                    fileContent = UploadMemoryPart(_ngToc.startOFtext15 - _ngToc.startOFtext1, _ngToc.lenOFtext15);
                    str = ExtractToString(fileContent);
                }
            }
            writer.WriteStartElement(@"Text15");
            writer.WriteAttributeString("Name", "Text15");
            writer.WriteString(str);
            writer.WriteEndElement();

            // This closes ROOT. Flush and Close then push everything to the file before the
            // existence check below.
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();

            // Polls for the file at most three times, 50 ms apart; if the file exists on the first
            // check, the loop never runs and counter stays 0.
            int counter = 0;
            while (!File.Exists(_path) && counter < 3)
            {
                ++counter;
                Thread.Sleep(50);
            }
            // counter reaches 3 only after three 50 ms waits, about 150 ms in all, and that result
            // is reported as false.
            if (counter >= 3)
                return false;

            return true;
        }

        /// <summary>
        /// Unlike the NG overload, this one expects _bin5Data as ASCII hex text and converts it to
        /// bytes before reading flags. A failed entry surfaces as an exception that names its
        /// section rather than as a false return.
        /// </summary>
        public bool WritePersonality(string ver,Titan_TOC toc)
        {
            _titanToc = toc;

            try
            {
                // Each byte is widened to the char with the same code; for example, bytes 0x30
                // 0x35 form the string "05" before hex conversion.
                char[] chars = new char[_bin5Data.Length];
                for (int i = 0; i < _bin5Data.Length; i++)
                {
                    chars[i] = (char)_bin5Data[i];
                }
                _bin5Data = DataConverter.ConvertFromHexBinFormatToByteArray(new string(chars));
            }
            catch
            {
                // Any failure in the conversion, including a null _bin5Data, is replaced by this
                // message, and the original exception is dropped.
                throw new Exception("Cannot parse personality file. Binary5 section");
            }

            BitArray bits = new BitArray(_bin5Data);
            using XmlTextWriter writer = new XmlTextWriter(_path, Encoding.Default);

            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            string str = string.Empty;
            writer.WriteStartElement("ROOT");
            writer.WriteElementString("version", ver);

            // Text 1 is passed offset 0 directly, and every other offset is its start minus the
            // text 1 start. isZipped is the inverse of the entry's bit, so a set bit still means
            // plain bytes, as in the NG overload.
            AddNode(writer, "version.h", "version.h", 0, _titanToc.lenOFtext1, (!bits.Get(0)));
            AddNode(writer, "MenemTab.h", @"DspCompiler\MenemTab.h", _titanToc.startOFtext2 - _titanToc.startOFtext1, _titanToc.lenOFtext2, !bits.Get(1));
            AddNode(writer, "OpCod.h", @"DspCompiler\OpCod.h", _titanToc.startOFtext3 - _titanToc.startOFtext1, _titanToc.lenOFtext3, !bits.Get(2));
            AddNode(writer, "Sys_Funcs.h", @"DspCompiler\Sys_Funcs.h", _titanToc.startOFtext4 - _titanToc.startOFtext1, _titanToc.lenOFtext4, !bits.Get(3));
            AddNode(writer, "Flags.h", @"DspCompiler\Flags.h", _titanToc.startOFtext5 - _titanToc.startOFtext1, _titanToc.lenOFtext5, !bits.Get(4));
            AddNode(writer, "Vectors.ini", "Vectors.ini", _titanToc.startOFtext6 - _titanToc.startOFtext1, _titanToc.lenOFtext6, !bits.Get(5));
            AddNode(writer, "CompilerSetup.ini", @"DspCompiler\CompilerSetup.ini", _titanToc.startOFtext7 - _titanToc.startOFtext1, _titanToc.lenOFtext7, !bits.Get(6));
            AddNode(writer, "Text_10", "Text_10", _titanToc.startOFtext8 - _titanToc.startOFtext1, _titanToc.lenOFtext8, !bits.Get(7));
            AddNode(writer, "Text9", "Text9", _titanToc.startOFtext9 - _titanToc.startOFtext1, _titanToc.lenOFtext9, !bits.Get(8));
            AddNode(writer, "Text10", "Text10", _titanToc.startOFtext10 - _titanToc.startOFtext1, _titanToc.lenOFtext10, !bits.Get(9));
            AddNode(writer, "Text11", "Text11", _titanToc.startOFtext11 - _titanToc.startOFtext1, _titanToc.lenOFtext11, !bits.Get(10));
            AddNode(writer, "Text12", "Text12", _titanToc.startOFtext12 - _titanToc.startOFtext1, _titanToc.lenOFtext12, !bits.Get(11));
            AddNode(writer, "Text13", "Text13", _titanToc.startOFtext13 - _titanToc.startOFtext1, _titanToc.lenOFtext13, !bits.Get(12));
            AddNode(writer, "Text14", "Text14", _titanToc.startOFtext14 - _titanToc.startOFtext1, _titanToc.lenOFtext14, !bits.Get(13));
            AddNode(writer, "Text15", "Text15", _titanToc.startOFtext15 - _titanToc.startOFtext1, _titanToc.lenOFtext15, !bits.Get(14));

            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();

            // Same polling as the NG overload: up to three 50 ms waits, and false once all three
            // are used.
            int counter = 0;
            while (!File.Exists(_path) && counter < 3)
            {
                ++counter;
                Thread.Sleep(50);
            }
            if (counter >= 3)
                return false;

            return true;
        }

         /// <summary>
         /// Writes one element and its Name attribute, then fills in the text only when size is
         /// non-zero and below 0x7fffffff; other sizes leave an empty element. Unlike the NG path,
         /// a length of 0xFFFF is not skipped here and is read like any other length.
         /// </summary>
         void AddNode(XmlTextWriter writer,string nodeName,string argumentName, uint address, uint size, bool isZipped)
        {
            writer.WriteStartElement(nodeName);
            writer.WriteAttributeString("Name", argumentName);
            try
            {
                // The upper bound keeps the size inside int range, which the slicing code relies
                // on when it casts indices to int.
                if (size != 0 && size < 0x7fffffff)
                {
                    string str;
                    if (!isZipped)
                    {
                        str = UploadMemoryPartToString(address, size);
                    }
                    else
                    {
                        byte[] binData = UploadMemoryPart(address, size);
                        // A null slice means the range fell outside _data; throwing here turns
                        // that into the section-named exception below.
                        if (binData == null) throw new Exception();
                        str = ExtractToString(binData);
                    }

                    writer.WriteString(str);
                }
            }
            catch
            {
                // Every failure in this entry, whether from slicing, unzipping or writing, is
                // replaced by this message naming nodeName, and the original exception is not
                // kept.
                throw new Exception("Cannot parse personality file. " + nodeName + " section");
            }

            // Reached only on success, so the element is left open when an exception escapes; the
            // caller's using declaration still disposes the writer.
            writer.WriteEndElement();
        }

        /// <summary>
        /// Treats content as a zip archive and returns its first file entry as text, one char per
        /// byte. Directory entries before it are skipped, later entries are ignored, and an archive
        /// with no file entry gives an empty string.
        /// </summary>
        private string ExtractToString(byte[] content)
        {
            Stream mStream = null;
            ZipInputStream zIn = null;
            try
            {
                mStream = new MemoryStream(content);
                zIn = new ZipInputStream(mStream);
                ZipEntry item;

                while ((item = zIn.GetNextEntry()) != null)
                {
                    if (item.IsFile) break;
                }

                if (item == null || !item.IsFile)
                {
                    mStream.Close();
                    zIn.Close();
                    return string.Empty;
                }

                // The buffer is sized from the entry header's Size, and ReadExactly throws if the
                // stream ends before that many bytes have been read.
                byte[] buffer = new byte[item.Size];
                zIn.ReadExactly(buffer, 0, (int)item.Size);
                // The cast maps each byte from 0 to 255 to the char with the same code, so no text
                // decoding such as UTF-8 is applied.
                char[] chars = Array.ConvertAll(buffer, value => unchecked((char)value));

                return new string(chars);
            }
            finally
            {
                // Both streams are closed on every exit, including the early empty-result return
                // and any exception.
                if (mStream != null)
                    mStream.Close();

                if (zIn != null)
                    zIn.Close();
            }
        }

        /// <summary>
        /// A negative int becomes a large uint when cast, which then fails the bounds check and
        /// gives null.
        /// </summary>
        private byte[] UploadMemoryPart(int startAddr, int size)
        {
            return UploadMemoryPart((uint)startAddr, (uint)size);
        }

        private byte[] UploadMemoryPart(uint startAddr, uint size)
        {
            // Example: with 100 bytes in _data, start 90 and size 20 give 110 > 100 and return
            // null, while start 90 and size 10 end exactly at 100 and succeed.
            if (startAddr > _data.Length || (startAddr + size) > _data.Length)
                return null;
            var content = new byte[size];
            for (uint i = 0; i < size; ++i)
            {
                content[i] = _data[(int)(startAddr + i)];
            }
            return content;
        }

        private string UploadMemoryPartToString(int startAddr, int size)
        {
            return UploadMemoryPartToString((uint)startAddr, (uint)size);
        }


        /// <summary>
        /// Follows the same bounds rule as UploadMemoryPart, but turns each byte into a char with
        /// the same code; a range outside _data returns null instead of a string.
        /// </summary>
        private string UploadMemoryPartToString(uint startAddr, uint size)
        {
            if (startAddr > _data.Length || (startAddr + size) > _data.Length)
                return null;
            char[] str = new char[size];
            for (uint i = 0; i < size; ++i)
            {
                str[i] = (char)(_data[startAddr + i]);
            }
            return new string(str);
        }
    }
}
