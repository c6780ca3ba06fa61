// Stand-in for Crestron's SIMPL# SDK, which exists only on Crestron control processors: an XML
// reader and element tree handed on to .NET's own System.Xml and System.Xml.Linq.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Crestron.SimplSharp.CrestronXml
{
    public enum ConformanceLevel
    {
        Auto = System.Xml.ConformanceLevel.Auto,
        Fragment = System.Xml.ConformanceLevel.Fragment,
        Document = System.Xml.ConformanceLevel.Document
    }

    public class XmlReaderSettings
    {
        public ConformanceLevel ConformanceLevel { get; set; }
        public bool IgnoreWhitespace { get; set; }
    }

    public class XmlReader
    {
        internal readonly System.Xml.XmlReader Reader;

        public XmlReader(string xmlText, XmlReaderSettings settings)
        {
            Reader = System.Xml.XmlReader.Create(new StringReader(xmlText), new System.Xml.XmlReaderSettings
            {
                ConformanceLevel = (System.Xml.ConformanceLevel)settings.ConformanceLevel,
                IgnoreWhitespace = settings.IgnoreWhitespace
            });
        }
    }
}

namespace Crestron.SimplSharp.CrestronXmlLinq
{
    /// <summary>
    /// An element of a loaded reply; Element and Attribute give null when absent.
    /// </summary>
    public class XElement
    {
        private readonly System.Xml.Linq.XElement _element;

        private XElement(System.Xml.Linq.XElement element)
        {
            _element = element;
        }

        /// <summary>
        /// Loads one element; text that is not one element throws.
        /// </summary>
        public static XElement Load(CrestronXml.XmlReader reader)
        {
            return new XElement(System.Xml.Linq.XElement.Load(reader.Reader));
        }

        public XName Name
        {
            get { return _element.Name; }
        }

        public string Value
        {
            get { return _element.Value; }
        }

        public XElement Element(string name)
        {
            var element = _element.Element(name);
            return element != null ? new XElement(element) : null;
        }

        public IEnumerable<XElement> Elements(string name)
        {
            return _element.Elements(name).Select(e => new XElement(e));
        }

        public IEnumerable<XElement> Elements()
        {
            return _element.Elements().Select(e => new XElement(e));
        }

        public XAttribute Attribute(string name)
        {
            return _element.Attribute(name);
        }

        public override string ToString()
        {
            return _element.ToString();
        }
    }
}
