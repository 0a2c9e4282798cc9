using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CaveExplorer.domain.util {
    /// <summary>
    /// Finds the first element, in document order, with the tag name and every attribute value added.
    /// </summary>
    public class SingleNodeScanner {
        private String tagName;
        private Dictionary<String, String> attributes = new Dictionary<String, String>();
        private XmlNode node;

        public SingleNodeScanner(String tagName) {
            this.tagName = tagName;
        }

        public void addNameValuePair(String name, String value) {
            attributes[name] = value;
        }

        public void doScan(XmlNodeList nodes) {
            foreach (XmlNode child in nodes) {
                if (node != null) {
                    return;
                }
                //Tag names compare without case, as in HTML
                if (child.NodeType == XmlNodeType.Element && String.Equals(child.Name, tagName, StringComparison.OrdinalIgnoreCase)
                    && attributes.All(pair => child.Attributes[pair.Key] != null && child.Attributes[pair.Key].Value == pair.Value)) {
                    node = child;
                } else {
                    doScan(child.ChildNodes);
                }
            }
        }

        public XmlNode getNode() {
            return node;
        }
    }
}
