using System;
using System.Globalization;
using System.Xml;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Reads a binary parameters file as ParametersBinWriter writes it: ROOT with VERSION, TYPE
    /// (USER_PARAM_DATA), DATA_LENGTH (bytes), CHECKSUM and DATA (hex, in memory order). A file
    /// that does not match throws with the reason.
    /// </summary>
    class ParametersBinReader
    {
        private byte[] _parameters;
        private ushort _checksum;

        public ParametersBinReader(string path)
        {
            XmlDocument document = new XmlDocument();
            document.Load(path);
            XmlNode root = document.SelectSingleNode("ROOT");
            if (root == null)
            {
                throw new Exception("The parameters file has no ROOT element");
            }
            if (ChildText(root, "TYPE") != "USER_PARAM_DATA")
            {
                throw new Exception("The file is not a parameters file");
            }
            _parameters = DataConverter.ConvertFromHexBinFormatToByteArray(ChildText(root, "DATA"));
            int length = int.Parse(ChildText(root, "DATA_LENGTH"), NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (length != _parameters.Length)
            {
                throw new Exception("The parameters file is corrupted: wrong data length");
            }
            _checksum = ushort.Parse(ChildText(root, "CHECKSUM"), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        private static string ChildText(XmlNode root, string name)
        {
            XmlNode node = root.SelectSingleNode(name);
            if (node == null)
            {
                throw new Exception("The parameters file has no " + name + " element");
            }
            return node.InnerText.Trim();
        }

        /// <summary>
        /// The checksum stored in the file
        /// </summary>
        public ushort Checksum { get { return _checksum; } }

        /// <summary>
        /// The number of parameter bytes
        /// </summary>
        public int ParametersLength { get { return _parameters.Length; } }

        /// <summary>
        /// The parameter bytes in drive memory order
        /// </summary>
        public byte[] Parameters { get { return _parameters; } }
    }
}
