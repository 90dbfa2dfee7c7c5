/*
 * Writes a parameter memory image to disk in two XML forms. The constructor stores the path, raw
 * bytes and version and computes a 16-bit checksum at once through DataConverter.CalcCheckSum.
 * WriteParametersFile saves version, type, byte length, checksum and the data as hex text at path.
 * WriteFoEParametersFile walks the personality's parameters in order, reading the data
 * sequentially by each parameter's marshalled size. It writes the editable values as Command
 * entries into a separate FoePrm-prefixed XML file beside path.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Personality;

namespace DraleLix.Drive.EASComponents
{
    internal class ParametersBinWriter
    {
        #region Private Members

        private string path;
        private byte[] data;
        private UInt16 checksum;
        private string version;
        #endregion

        #region Constructors

        internal ParametersBinWriter(string path, byte[] data, string version, DriveHardwareType driveHardwareType)
        {
            this.path = path;
            this.data = data;
            // The checksum is taken once here, so it reflects the contents of data at construction
            // time. The flag passed is true only for SimplIQ hardware.
            this.checksum = DataConverter.CalcCheckSum(data, driveHardwareType == DriveHardwareType.SimplIQ ? true : false);
            this.version = version;
        }

        #endregion

        #region Internal Methods

        internal void WriteParametersFile()
        {
            // Opening XmlTextWriter on a path creates or overwrites that file, and
            // Encoding.Default uses the system's ANSI code page.
            XmlTextWriter xmlTextWriter = new XmlTextWriter(path, Encoding.Default);
            xmlTextWriter.Formatting = Formatting.Indented;
            xmlTextWriter.WriteStartDocument();
            xmlTextWriter.WriteStartElement("ROOT");
            xmlTextWriter.WriteElementString("VERSION", version);

            xmlTextWriter.WriteElementString("TYPE", "USER_PARAM_DATA");
            // DATA_LENGTH is the count of bytes, while DATA below holds four hex digits per two
            // bytes.
            xmlTextWriter.WriteElementString("DATA_LENGTH", StringConverter.ToString(data.Length));
            xmlTextWriter.WriteElementString("CHECKSUM", StringConverter.ToString(checksum));

            xmlTextWriter.WriteElementString("DATA", UploadMemoryToString());

            xmlTextWriter.WriteEndElement();
            xmlTextWriter.WriteEndDocument();
            xmlTextWriter.Flush();
            xmlTextWriter.Close();
        }

        /// <summary>
        /// The checksum argument is written as given; the field computed in the constructor is not
        /// used by this method.
        /// </summary>
        internal void WriteFoEParametersFile(Personality.DrivePersonalityModel personality, string checksum)
        {

            if (personality == null)
            {
                throw new Exception("There is no personality object");
            }
            XElement xmlCommands = new XElement("Command");
            XDocument foePrmDocument = new XDocument(
                    new XElement("Parameters",
                        new XElement("AutoSaveFlag", 1),
                        new XElement("FirmwareVersion", version),
                        new XElement("Checksum", checksum),
                        xmlCommands,
                        new XElement("Objects", "")));
            // Offset into data that each branch advances by exactly the bytes its parameter
            // occupies. The order of personality.Parameters must match the byte layout of data, or
            // every later value is read from the wrong place.
            int payloadOffset = 0;
            foreach (var parameter in personality.Parameters.Values)
            {
                if (parameter is Personality.DriveParameterModel)
                {
                    // Marshal.SizeOf gives the unmanaged size, so an Int32 parameter reads 4 bytes
                    // starting at payloadOffset. Take returns fewer bytes near the end of data,
                    // and BitConverter then throws.
                    int sizeOfParam = Marshal.SizeOf(parameter.ValueType);
                    byte[] value = data.Skip(payloadOffset).Take(sizeOfParam).ToArray();
                    payloadOffset = payloadOffset + sizeOfParam;
                    // Non-editable parameters still consume their bytes but produce no command.
                    if ((parameter as Personality.DriveParameterModel).Edit)
                    {
                        AddCommandToXml(xmlCommands, parameter.Name + "_1", parameter.Name, "", "1", BytesToString(value, parameter.ValueType));
                    }
                }
                else if (parameter is Personality.DriveStructureArray)
                {
                    int sizeOfParam = Marshal.SizeOf(parameter.ValueType);
                    // The first element is skipped before the loop, and elements 1 to Size-1 are
                    // read. With a 4-byte type and Size 4, this skips 4 bytes and then reads 12
                    // bytes.
                    payloadOffset += sizeOfParam;
                    for (int i = 1; i < (parameter as Personality.DriveStructureArray).Size; i++)
                    {
                        byte[] value = data.Skip(payloadOffset).Take(sizeOfParam).ToArray();
                        payloadOffset += sizeOfParam;
                        // The element is found by name, for example "Gain[2]" for Gain at index 2.
                        // When no element matches, its bytes are still consumed but nothing is
                        // written.
                        var x = (parameter as Personality.DriveStructureArray).DriveParameters.Where(g => g.Name == string.Format("{0}[{1}]", parameter.Name, i.ToString())).FirstOrDefault();
                        if (x != null && x.View && x.Edit)
                        {
                            AddCommandToXml(xmlCommands, parameter.Name + "_" + i.ToString(), parameter.Name, "", i.ToString(), BytesToString(value, x.ValueType));
                        }
                    }
                }
                else if (parameter is Personality.DriveSimpleArray)
                {
                    var item = parameter as Personality.DriveSimpleArray;
                    int sizeOfParam = Marshal.SizeOf(item.ValueType);
                    // As with structure arrays, element 0 is skipped and only indexes 1 to Size-1
                    // are written.
                    payloadOffset += sizeOfParam;
                    for (int i = 1; i < item.Size; i++)
                    {
                        byte[] value = data.Skip(payloadOffset).Take(sizeOfParam).ToArray();
                        payloadOffset += sizeOfParam;
                        // View and Edit are checked on the array as a whole, so either all its
                        // elements are written or none are.
                        if (item.View && item.Edit)
                        {
                            AddCommandToXml(xmlCommands, parameter.Name + "_" + i.ToString(), parameter.Name, "", i.ToString(), BytesToString(value, parameter.ValueType));
                        }
                    }
                }
                else if (parameter is DriveReservedBuffer)
                {
                    int sizeOfParam = Marshal.SizeOf(parameter.ValueType);
                    // Reserved buffers only move the offset, by element size times Size, and emit
                    // nothing.
                    payloadOffset += sizeOfParam * (parameter as DriveReservedBuffer).Size;
                }
            }
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = false;
            settings.ConformanceLevel = ConformanceLevel.Document;
            settings.NewLineOnAttributes = true;
            settings.Indent = true;
            settings.IndentChars = "\t";
            settings.Encoding = Encoding.ASCII;
            // For path "dir/prm.bin" the output is "dir/FoePrmprm.xml", written in ASCII with tab
            // indentation.
            XmlWriter writer = XmlWriter.Create(Path.Combine(Path.GetDirectoryName(path), "FoePrm" + Path.GetFileNameWithoutExtension(path) + ".xml"), settings);
            foePrmDocument.Save(writer);
            writer.Close();
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// nodeName becomes an XML element name, so it must be a valid XML name or XElement throws.
        /// </summary>
        private void AddCommandToXml(XElement xmlCommands, string nodeName, string name, string index, string subIndex, string value)
        {
            xmlCommands.Add(new XElement(nodeName,
                new XElement("Name", name),
                new XElement("Index", index),
                new XElement("Subindex", subIndex),
                new XElement("Value", value)
                )
            );
        }

        /// <summary>
        /// Decodes with BitConverter in the machine's byte order; on a little-endian machine, bytes
        /// 01 00 as Int16 give "1". Any type not listed returns a single space.
        /// </summary>
        private string BytesToString(byte[] value, Type type)
        {
            if (type == typeof(Int16))
            {
                return BitConverter.ToInt16(value, 0).ToString();
            }
            if (type == typeof(UInt16))
            {
                return BitConverter.ToUInt16(value, 0).ToString();
            }
            if (type == typeof(UInt32))
            {
                return BitConverter.ToUInt32(value, 0).ToString();
            }
            if (type == typeof(Int32))
            {
                return BitConverter.ToInt32(value, 0).ToString();
            }
            if (type == typeof(Single))
            {
                return BitConverter.ToSingle(value, 0).ToString();
            }
            if (type == typeof(Int64))
            {
                return BitConverter.ToInt64(value, 0).ToString();
            }
            return " ";
        }
        #endregion
        /// <summary>
        /// Renders data as hex words, keeping each byte pair in its stored order. Bytes 0x12, 0x34
        /// are placed into the buffer swapped, so the UInt16 read on a little-endian machine is
        /// 0x1234 and the text is "1234". The loop reads two bytes per step, so an odd-length data
        /// array makes the last read go past the end and throw.
        /// </summary>
        internal string UploadMemoryToString()
        {
            int numOfDataElements = data.Length;
            int indexOfByteArray = 0;
            byte[] temporaryByteArray = new byte[2];
            UInt16 tmpWord = 0;
            string str = "";

            for (indexOfByteArray = 0; indexOfByteArray < numOfDataElements; indexOfByteArray += 2)
            {
                temporaryByteArray[1] = data[indexOfByteArray];
                temporaryByteArray[0] = data[indexOfByteArray + 1];
                tmpWord = BitConverter.ToUInt16(temporaryByteArray, 0);
                str += tmpWord.ToString("X4");

            }

            return str;
        }
    }
}
