/*
 * Writes uploaded parameter response lines to a text file and, separately, to an FoE XML parameter
 * file. The constructor keeps the path, the response list, version, serial number, PAL version and
 * crc, and SetResponsesData swaps in a new list. WriteParametersFile prepends a header of "%"
 * lines and writes every line to path, overwriting it. WriteFoEParametersFile parses the lines,
 * except the trailing USB/UDP ones, into Name/Subindex/Value commands and saves them next to path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;


namespace DraleLix.Drive.EASComponents
{
    internal class ParametersTxtWriter
    {

        #region Private Members

        private string path;
        private List<string> responsesData;
        private string version;
        private string serialNumber;
        private string palVersion;
        private int crc;
        #endregion
        #region Ctor
        internal ParametersTxtWriter(string path, List<string> responsesData, string version, string serialNumber, string palVersion, int crc)
        {
            this.path = path;
            this.responsesData = responsesData;
            this.version = version;
            this.serialNumber = serialNumber;
            this.palVersion = palVersion;
            this.crc = crc;
        }
        #endregion

        internal void SetResponsesData(List<string> responsesData)
        {
            this.responsesData = responsesData;
        }
        #region Internal Methods
        internal void WriteParametersFile()
        {

            // An int's ToString is never blank, so the CRC line is always included in the header,
            // in decimal.
            string textualFileHeader = GetTextualFileHeader(version, palVersion, crc.ToString());
            // The header is inserted into the shared list itself, so each call adds another header
            // line. WriteFoEParametersFile run after this also sees the header as its first line.
            responsesData.Insert(0, textualFileHeader);
            // The false argument makes the writer replace any existing file rather than append.
            StreamWriter parametersBundleFileStream = new StreamWriter(path, false);
            responsesData.ForEach(parametersBundleFileStream.WriteLine);
            parametersBundleFileStream.Close();
        }

        internal void WriteFoEParametersFile()
        {
            XElement xmlCommands = new XElement("Command");
            // The last N lines are excluded, where N is
            // AdditionalParametersToUpload.USBAndUDPComParameters.Count, so those lines must be
            // the list's tail. If the list has fewer than N lines, GetRange throws.
            foreach (var line in responsesData.GetRange(0, responsesData.Count - AdditionalParametersToUpload.USBAndUDPComParameters.Count))
            {

                // "Kp[3]=10" splits into "Kp", "3" and "10", giving element Kp_3 with Subindex 3.
                // "AB=5" gives "AB" and "5", giving AB_1 with Subindex 1. Lines that yield any
                // other count of non-blank parts are skipped.
                var parts = line.Split('[', ']', '=').ToList();
                parts.RemoveAll(part => string.IsNullOrWhiteSpace(part));
                if (parts.Count == 3)
                {
                    xmlCommands.Add(new XElement(string.Format("{0}_{1}", parts[0], parts[1]),
                        new XElement("Name", parts[0]),
                        new XElement("Index", ""),
                        new XElement("Subindex", parts[1]),
                        new XElement("Value", parts[2])
                        )
                    );
                }
                else if (parts.Count == 2)
                {
                    xmlCommands.Add(new XElement(string.Format("{0}_{1}", parts[0], "1"),
                        new XElement("Name", parts[0]),
                        new XElement("Index", ""),
                        new XElement("Subindex", "1"),
                        new XElement("Value", parts[1])
                        )
                    );
                }
            }

            XDocument foePrmDocument = new XDocument(
                new XElement("Parameters",
                new XElement("AutoSaveFlag", 1),
                new XElement("FirmwareVersion", version),
                new XElement("Checksum", string.Format("{0:X}", crc)),
                xmlCommands,
                new XElement("Objects", "")));
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = false;
            settings.ConformanceLevel = ConformanceLevel.Document;
            settings.NewLineOnAttributes = true;
            settings.Indent = true;
            settings.IndentChars = "\t";
            settings.Encoding = Encoding.ASCII;
            // For path "dir/prm.txt" the XML goes to "dir/FoePrmprm.xml" after ChangeExtension.
            string file = Path.Combine(Path.GetDirectoryName(path), string.Format("FoePrm{0}", Path.GetFileName(path)));
            using (XmlWriter writer = XmlWriter.Create(Path.ChangeExtension(file, "xml"), settings))
            {
                foePrmDocument.Save(writer);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The PAL line is added only when palVersion is not blank. The upload time uses
        /// DateTime.Now in the current culture's format.
        /// </summary>
        private string GetTextualFileHeader(string version, string palVersion, string crc)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("% Drive FW Version: {0} \r\n% Serial Number: {1}", version, serialNumber));
            if (!string.IsNullOrWhiteSpace(palVersion))
            {
                sb.Append(string.Format("\r\n% PAL: {0}", palVersion));
            }
            sb.Append(string.Format("\r\n% Upload date: {0}", DateTime.Now));
            if (!string.IsNullOrWhiteSpace(crc))
            {
                sb.Append(string.Format("\r\n% CRC: {0}", crc));
            }
            return sb.ToString();
        }
        #endregion
    }
}
