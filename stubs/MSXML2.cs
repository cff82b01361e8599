// Stand-in for Microsoft's COM library MSXML2 (XML DOM), which is not available here.
// A working replacement over System.Xml with the members RallaRix calls.
using System.Xml;

namespace MSXML2
{
    public interface IXMLDOMNode
    {
        IXMLDOMNode firstChild { get; }
        IXMLDOMNode appendChild(IXMLDOMNode newChild);
    }

    public interface IXMLDOMDocument : IXMLDOMNode
    {
        bool loadXML(string xml);
        void save(object destination);
    }

    public class DOMNode : IXMLDOMNode
    {
        internal readonly XmlNode node;

        internal DOMNode(XmlNode node)
        {
            this.node = node;
        }

        public IXMLDOMNode firstChild => node.FirstChild == null ? null : new DOMNode(node.FirstChild);

        public IXMLDOMNode appendChild(IXMLDOMNode newChild)
        {
            XmlNode child = ((DOMNode)newChild).node;
            XmlDocument document = node as XmlDocument ?? node.OwnerDocument;
            if (child.OwnerDocument != document)
            {
                child = document.ImportNode(child, true);
            }
            return new DOMNode(node.AppendChild(child));
        }
    }

    public class DOMDocumentClass : DOMNode, IXMLDOMDocument
    {
        public DOMDocumentClass() : base(new XmlDocument())
        {
        }

        public bool loadXML(string xml)
        {
            try
            {
                ((XmlDocument)node).LoadXml(xml);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        public void save(object destination)
        {
            ((XmlDocument)node).Save((string)destination);
        }
    }
}
