/*
 * Loads a firmware package stored as XML. The constructor hands the file to AbsReaderXml, which
 * under a process-wide lock reads a version string, three hex-encoded binary sections and four PAL
 * sections through AbsReaderXmlWrapper. Each PAL section is parsed by SectionPAL into numbered
 * description strings and Pal objects, whose hex text becomes bytes when they are built. Callers
 * should check LoadComplete before using the byte properties, because any exception during loading
 * is swallowed and leaves the remaining fields at their defaults.
 */
using System;
using System.IO;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;

namespace DraleLix.Drive.EASComponents
{
    class GoldFirmwareReader
    {        
        private string _path = null;
        /// <summary>
        /// These stay null until the matching section is found with non-empty text, and stay null
        /// if it never is.
        /// </summary>
        private byte[] _atml = null;
        private byte[] _dsp = null;
        private byte[] _dspBoot = null;
        private string _version = null;
        /// <summary>
        /// After a load that reaches these assignments, each PAL property holds a SectionPAL
        /// object; a missing XML element gives one with NumberPal 0 and null arrays.
        /// </summary>
        public SectionPAL SectionPalScore { get; private set; }
        public SectionPAL SectionPalA { get; private set; }
        public SectionPAL SectionPalC { get; private set; }
        public SectionPAL SectionPalE { get; private set; }

        public string Version
        {
            get
            {
                return _version;
            }
        }

        public bool LoadComplete { get; private set; }

        public GoldFirmwareReader(string absFile)
        {
            // Set to true before loading so that only a thrown exception turns it false; fields
            // assigned before the failure keep their values.
            LoadComplete = true;
            _path = absFile;
            try
            {
                AbsReaderXml(absFile);
            }
            catch (Exception)
            {
                LoadComplete = false;
            }
        }

        /// <summary>
        /// Because the lock object is static, loads from every instance run one at a time, not just
        /// loads on the same object.
        /// </summary>
        private static readonly object syncReadObj = new object();
        public void AbsReaderXml(string absFile)
        {
            lock (syncReadObj)
            {
                var xmlWrapper = new AbsReaderXmlWrapper(absFile);
                xmlWrapper.Load();
                _version = xmlWrapper.GetItem("Version");
                string strHex = xmlWrapper.GetItem("Section0");
                // Missing or empty section text leaves the field null rather than an empty array,
                // so ATML_FW_DATA, DSP_FW_DATA and DSP_BOOT_DATA can return null.
                if (!string.IsNullOrEmpty(strHex))
                {
                    _dspBoot = DataConverter.ConvertFromHexBinFormatToByteArray(strHex);
                }
                strHex = xmlWrapper.GetItem("Section1");
                if (!string.IsNullOrEmpty(strHex))
                {
                    _atml = DataConverter.ConvertFromHexBinFormatToByteArray(strHex);
                }

                strHex = xmlWrapper.GetItem("Section2");
                if (!string.IsNullOrEmpty(strHex))
                {
                    _dsp = DataConverter.ConvertFromHexBinFormatToByteArray(strHex);
                }


                // Each call creates a new SectionPAL, so a second load replaces the earlier
                // objects instead of merging into them.
                SectionPalScore = GetSectionPal(xmlWrapper, "SectionPAL");
                SectionPalA = GetSectionPal(xmlWrapper, "SectionPALA");
                SectionPalC = GetSectionPal(xmlWrapper, "SectionPALC");
                SectionPalE = GetSectionPal(xmlWrapper, "SectionPALD");
            }
        }

        private SectionPAL GetSectionPal(AbsReaderXmlWrapper absXmlWrapper, string section)
        {
            var sectionPal = new SectionPAL();
            sectionPal.FromXml(absXmlWrapper, section);
            return sectionPal;
        }


        public byte[] ATML_FW_DATA
        {
            get
            {
                return _atml;
            }
        }

        public byte[] DSP_FW_DATA
        {
            get
            {
                return _dsp;
            }
        }

        public byte[] DSP_BOOT_DATA
        {
            get
            {
                return _dspBoot;
            }
        }
    }

    class AbsReaderXmlWrapper : XmlDocumentWrapperEx
    {
        public AbsReaderXmlWrapper(string path) : base(path)
        {
        }

        protected override System.Xml.XmlElement CreateXmlRoot()
        {
            return CreateElement("Root");
        }

        /// <summary>
        /// Builds an empty document with the header first and then the Root element, and returns
        /// that root.
        /// </summary>
        protected override System.Xml.XmlElement MakeDefault()
        {
            var header = CreateXMLHeader();
            AppendChild(header);
            var root = CreateXmlRoot();
            AppendChild(root);
            return root;
        }

        /// <summary>
        /// Does nothing when there is no Root element, so items can only be added after a root
        /// exists.
        /// </summary>
        public void AppendItem(string name, string path)
        {
            var root = SelectSingleNode("Root");
            if (root != null)
            {
                var xmlNode = CreateNode(System.Xml.XmlNodeType.Element, name, null);
                AppendAttributeToXMLNode(xmlNode, "Directory", path);
                root.AppendChild(xmlNode);
            }
        }

        /// <summary>
        /// Example: GetItem("Version") tries Root/Version, then the upper-cased path ROOT/VERSION,
        /// and returns an empty string when neither node exists.
        /// </summary>
        public string GetItem(string name)
        {
            string sectionName = "Root" + "/" + name;
            var root = SelectSingleNode("Root/" + name);
            if (root == null)
            {
                root = SelectSingleNode(sectionName.ToUpper());
                if (root == null) return string.Empty;
            }
            return root.InnerText;
        }

        /// <summary>
        /// A missing child gives the string "0", not an empty string as in the other overload;
        /// otherwise the text of the child's Value attribute is returned.
        /// </summary>
        public string GetItem(System.Xml.XmlNode xmlNode, string name)
        {
            var root = xmlNode.SelectSingleNode(name);
            if (root == null) return "0";
            return GetAttributeInnerText(root, "Value");
        }

        /// <summary>
        /// Does nothing when the named node is absent, so it only updates items that already exist.
        /// </summary>
        public void SetItem(string name, string path)
        {
            var root = SelectSingleNode("Root/" + name);
            if (root == null) return;
            AppendAttributeToXMLNode(root, "Directory", path);
        }
    }
    class SectionPAL
    {
        public int NumberPal { get; private set; }
        public string[] DescriptionPALs { get; private set; }
        public Pal[] Pals { get; private set; }

        public SectionPAL()
        {
            NumberPal = 0;
        }

        public void FromXml(AbsReaderXmlWrapper absXmlWrapper,string section)
        {
            // Example: with NumberofPALs set to 2, the loop reads DescriptionPAL1 and PAL1, then
            // DescriptionPAL2 and PAL2, into indices 0 and 1.
            var strSection = "Root/"+section;
            var root = absXmlWrapper.SelectSingleNode(strSection);
            if (root != null)
            {
                NumberPal = absXmlWrapper.GetNodeValueInt(root, "NumberofPALs");
                DescriptionPALs = new string[NumberPal];
                Pals = new Pal[NumberPal];
                // Tag numbers are 1-based while array slots are 0-based, hence the i-1 index.
                for (int i = 1; i <= NumberPal; i++)
                {
                    string strDescription = absXmlWrapper.GetNodeValue(root, "DescriptionPAL" + i);
                    DescriptionPALs[i-1] = strDescription;
                    string strPal = absXmlWrapper.GetNodeValue(root, "PAL" + i);
                    var pal = new Pal(strPal);
                    Pals[i-1] = pal;
                }
            }
        }
    }

    class Pal
    {
        private string str = null;
        public Pal(string s)
        {
            str = s;
            // The hex text is converted at construction, so a conversion failure throws out of
            // FromXml and AbsReaderXml, which ends up setting LoadComplete to false.
            _data = DataConverter.ConvertFromHexBinFormatToByteArray(str);
        }
        private byte[] _data = null;
        public byte[] Data
        {
            get
            {
                return _data;
            }
        }
    }

}
