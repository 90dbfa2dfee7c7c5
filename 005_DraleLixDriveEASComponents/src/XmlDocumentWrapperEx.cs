using System.Globalization;
using System.IO;
using System.Xml;

namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// An XML document bound to one file, with helpers to read child values and attributes.
    /// Derived classes give the root element and the default content of a missing file.
    /// </summary>
    abstract class XmlDocumentWrapperEx : XmlDocument
    {
        private readonly string _path;

        protected XmlDocumentWrapperEx(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Creates the root element of a new document
        /// </summary>
        protected abstract XmlElement CreateXmlRoot();

        /// <summary>
        /// Fills an empty document with its default content and returns the root
        /// </summary>
        protected abstract XmlElement MakeDefault();

        /// <summary>
        /// Loads the bound file; a missing file gives the default content. A file that is not
        /// XML throws.
        /// </summary>
        public void Load()
        {
            RemoveAll();
            if (File.Exists(_path))
            {
                Load(_path);
            }
            else
            {
                MakeDefault();
            }
        }

        /// <summary>
        /// Creates the XML declaration of a new document
        /// </summary>
        protected XmlNode CreateXMLHeader()
        {
            return CreateXmlDeclaration("1.0", "utf-8", null);
        }

        /// <summary>
        /// Sets the attribute name of node to value, adding the attribute when missing
        /// </summary>
        public void AppendAttributeToXMLNode(XmlNode node, string name, string value)
        {
            XmlAttribute attribute = node.Attributes[name];
            if (attribute == null)
            {
                attribute = CreateAttribute(name);
                node.Attributes.Append(attribute);
            }
            attribute.Value = value;
        }

        /// <summary>
        /// The text of the attribute, or an empty string when it is missing
        /// </summary>
        public string GetAttributeInnerText(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes == null)
            {
                return string.Empty;
            }
            XmlAttribute attribute = node.Attributes[attributeName];
            return attribute == null ? string.Empty : attribute.InnerText;
        }

        /// <summary>
        /// The value of the child element, decided here as its text (not a Value attribute). A
        /// missing child gives an empty string.
        /// </summary>
        public string GetNodeValue(XmlNode node, string childName)
        {
            XmlNode child = node.SelectSingleNode(childName);
            return child == null ? string.Empty : child.InnerText.Trim();
        }

        /// <summary>
        /// The value of the child element as an integer; a missing or non-numeric value gives 0
        /// </summary>
        public int GetNodeValueInt(XmlNode node, string childName)
        {
            int value;
            if (int.TryParse(GetNodeValue(node, childName), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return 0;
        }
    }
}
