using System;
using System.Xml;
using HtmlAgilityPack;

namespace CaveExplorer.domain.util {
    public class SGMLReaderHelper {
        //Any page text, however untidy, as an XmlDocument; HtmlAgilityPack does the parsing
        public static XmlDocument htmlToXmlDocument(String html) {
            HtmlDocument page = new HtmlDocument();
            page.LoadHtml(html);
            XmlDocument document = new XmlDocument();
            //An XmlDocument holds one root, so the page's top-level nodes go under a "page" element
            if (page.DocumentNode.HasChildNodes) {
                copyNodes(page.DocumentNode, document.AppendChild(document.CreateElement("page")));
            }
            return document;
        }

        //Elements and text only; names that XML doesn't allow are encoded
        private static void copyNodes(HtmlNode from, XmlNode to) {
            foreach (HtmlNode node in from.ChildNodes) {
                if (node.NodeType == HtmlNodeType.Text) {
                    to.AppendChild(to.OwnerDocument.CreateTextNode(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text)));
                } else if (node.NodeType == HtmlNodeType.Element) {
                    XmlElement element = to.OwnerDocument.CreateElement(XmlConvert.EncodeLocalName(node.Name));
                    foreach (HtmlAttribute attribute in node.Attributes) {
                        element.SetAttribute(XmlConvert.EncodeLocalName(attribute.Name), attribute.DeEntitizeValue);
                    }
                    copyNodes(node, to.AppendChild(element));
                }
            }
        }
    }
}
