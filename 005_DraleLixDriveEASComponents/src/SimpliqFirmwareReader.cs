using System;
using System.Collections;
using System.Globalization;
using System.Xml;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Reads a SimplIQ firmware file. The format is decided here, in the style of the Gold
    /// firmware file:
    /// Root/DSP1 and Root/DSP2 (optional): Motorola S-records, one per line;
    /// Root/Personality, Root/Factory and Root/Password: hex images, the last two with a decimal
    /// Address attribute. Each record is kept with a CR LF ending, as it is sent to the drive.
    /// </summary>
    public class SimpliqFirmwareReader
    {
        private readonly string _path;

        public SimpliqFirmwareReader(string path)
        {
            _path = path;
        }

        #region Properties

        /// <summary>
        /// The S-records of the first DSP, as strings
        /// </summary>
        public ArrayList DSP1 { get; private set; }

        /// <summary>
        /// The S-records of the second DSP, as strings; empty when the file has none
        /// </summary>
        public ArrayList DSP2 { get; private set; }

        /// <summary>
        /// The number of characters of all DSP1 records
        /// </summary>
        public int DSP1_length { get; private set; }

        /// <summary>
        /// The number of characters of all DSP2 records
        /// </summary>
        public int DSP2_length { get; private set; }

        /// <summary>
        /// The personality image as hex text; it is written at flash address 0
        /// </summary>
        public string PersonalityPart { get; private set; }

        /// <summary>
        /// The factory program image as hex text
        /// </summary>
        public string FactoryPart { get; private set; }

        /// <summary>
        /// The flash address of the factory program, decimal text
        /// </summary>
        public string FactoryPartAddress { get; private set; }

        /// <summary>
        /// The password image as hex text
        /// </summary>
        public string PasswordPart { get; private set; }

        /// <summary>
        /// The flash address of the password image, decimal text
        /// </summary>
        public string PasswordPartAddress { get; private set; }

        #endregion

        /// <summary>
        /// Loads and checks the file: every record must be a valid S-record with a correct
        /// checksum, DSP1 must not be empty, the images must be hex and the addresses numbers.
        /// Returns false when anything is wrong.
        /// </summary>
        public bool Init()
        {
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(_path);
                XmlNode root = document.SelectSingleNode("Root");
                if (root == null)
                {
                    return false;
                }

                int length;
                DSP1 = ReadRecords(Text(root, "DSP1"), out length);
                DSP1_length = length;
                DSP2 = ReadRecords(Text(root, "DSP2"), out length);
                DSP2_length = length;
                if (DSP1 == null || DSP2 == null || DSP1.Count == 0)
                {
                    return false;
                }

                PersonalityPart = Text(root, "Personality");
                FactoryPart = Text(root, "Factory");
                PasswordPart = Text(root, "Password");
                FactoryPartAddress = AddressOf(root, "Factory");
                PasswordPartAddress = AddressOf(root, "Password");

                // The images must decode and the addresses parse, as the download does later.
                DataConverter.ConvertFromHexBinFormatToByteArray(PersonalityPart);
                DataConverter.ConvertFromHexBinFormatToByteArray(FactoryPart);
                DataConverter.ConvertFromHexBinFormatToByteArray(PasswordPart);
                StringConverter.ParseUint32(FactoryPartAddress);
                StringConverter.ParseUint32(PasswordPartAddress);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        #region Helper Methods

        private static string Text(XmlNode root, string name)
        {
            XmlNode node = root.SelectSingleNode(name);
            return node == null ? string.Empty : node.InnerText.Trim();
        }

        private static string AddressOf(XmlNode root, string name)
        {
            XmlNode node = root.SelectSingleNode(name);
            if (node == null || node.Attributes["Address"] == null)
            {
                return "0";
            }
            return node.Attributes["Address"].Value.Trim();
        }

        /// <summary>
        /// Splits the text into records; null when a record is not valid
        /// </summary>
        private static ArrayList ReadRecords(string text, out int length)
        {
            ArrayList records = new ArrayList();
            length = 0;
            foreach (string line in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string record = line.Trim();
                if (record.Length == 0)
                {
                    continue;
                }
                if (!IsValidRecord(record))
                {
                    return null;
                }
                record += "\r\n";
                records.Add(record);
                length += record.Length;
            }
            return records;
        }

        /// <summary>
        /// An S-record is 'S', a type digit, then hex bytes: count, address, data, checksum. The
        /// count is the number of bytes after it, and the checksum is the ones' complement of the
        /// low byte of the sum of the count, address and data bytes.
        /// </summary>
        private static bool IsValidRecord(string record)
        {
            if (record.Length < 4 || record[0] != 'S' || !char.IsDigit(record[1]))
            {
                return false;
            }
            byte[] bytes;
            try
            {
                bytes = DataConverter.ConvertFromHexBinFormatToByteArray(record.Substring(2));
            }
            catch (FormatException)
            {
                return false;
            }
            if (bytes.Length < 2 || bytes[0] != bytes.Length - 1)
            {
                return false;
            }
            int sum = 0;
            for (int i = 0; i < bytes.Length - 1; i++)
            {
                sum += bytes[i];
            }
            return (byte)~sum == bytes[bytes.Length - 1];
        }

        #endregion
    }
}
