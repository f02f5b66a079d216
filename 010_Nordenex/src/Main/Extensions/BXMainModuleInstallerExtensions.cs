/*
 * Offers get-or-create helpers for editing an XML document in place, each looking up a child of
 * the given element by XPath and appending a new element when nothing matches. Index variants also
 * move the found or created element to a given position among the parent's children, and Set
 * writes an attribute and returns the element, so calls can be chained to build nested structure.
 */
using System.Xml;

namespace Nordenex.Main.Extensions
{
    internal static class BXMainModuleInstallerExtensions
    {
        /// <summary>
        /// Returns existing node or create new if node doesn't exist and return it.
        /// </summary>
        public static XmlElement Node(this XmlElement node, string name)
        {
            return Node(node, name, null);
        }

        /// <summary>
        /// Adds subnode with the specified name and returns it.
        /// </summary>
        public static XmlElement Add(this XmlElement node, string name)
        {
            return (XmlElement)node.AppendChild(node.OwnerDocument.CreateElement(name));
        }

        /// <summary>
        /// The suffix is appended to the XPath lookup only, such as a predicate; a created element
        /// is named without it.
        /// </summary>
        public static XmlElement Node(this XmlElement node, string name, string suffix)
        {
            return (XmlElement)(node.SelectSingleNode(name + suffix) ?? node.AppendChild(node.OwnerDocument.CreateElement(name)));
        }

        /// <summary>
        /// Matches by local name alone, so an existing element in any namespace is found, while a
        /// new one is created in the given namespace without a prefix.
        /// </summary>
        public static XmlElement NodeNamespaceLocal(this XmlElement node, string uri, string name, string suffix)
        {
            return (XmlElement)(node.SelectSingleNode("*[local-name()='" + name + "']" + suffix) ?? node.AppendChild(node.OwnerDocument.CreateElement("", name, uri)));
        }

        /// <summary>
        /// A new element gets the attribute set to value, so a second call with the same arguments
        /// finds it instead of adding another.
        /// </summary>
        public static XmlElement Node(this XmlElement node, string name, string attr, string value)
        {
            XmlElement element = (XmlElement)node.SelectSingleNode(name + "[@" + attr + "='" + value + "']");
            if (element == null)
            {
                element = (XmlElement)node.AppendChild(node.OwnerDocument.CreateElement(name));
                element.Attributes.Append(node.OwnerDocument.CreateAttribute(attr)).Value = value;
            }

            return element;
        }

        /// <summary>
        /// Returns existing node or create new if node doesn't exist and return it.
        /// </summary>
        public static XmlElement Node(this XmlElement node, int index, string name)
        {
            return Node(node, index, name, null);
        }

        /// <summary>
        /// An existing match is detached and reinserted; a new element is appended first. Positions
        /// count every child node, text nodes included. For example, with children a, b, c, asking
        /// for c at index 0 gives c, a, b; asking for a new x at index 1 gives a, x, b, c. An index
        /// past the end leaves the element last.
        /// </summary>
        public static XmlElement Node(this XmlElement node, int index, string name, string suffix)
        {
            XmlElement newNone = (XmlElement)node.SelectSingleNode(name + suffix);
            if (newNone != null)
            {
                node.RemoveChild(newNone);
            }
            else
            {
                newNone = (XmlElement)node.AppendChild(node.OwnerDocument.CreateElement(name));
            }
            if (index >= node.ChildNodes.Count || node.ChildNodes.Count == 0)
            {
                node.AppendChild(newNone);
            }
            else
            {
                node.InsertBefore(newNone, node.ChildNodes[index]);
            }

            return newNone;
        }

        public static XmlElement Node(this XmlElement node, int index, string name, string attr, string value)
        {
            XmlElement newNone = (XmlElement)node.SelectSingleNode(name + "[@" + attr + "='" + value + "']");
            if (newNone != null)
            {
                node.RemoveChild(newNone);
            }
            else
            {
                newNone = (XmlElement)node.AppendChild(node.OwnerDocument.CreateElement(name));
                newNone.Attributes.Append(node.OwnerDocument.CreateAttribute(attr)).Value = value;
            }
            if (index >= node.ChildNodes.Count || node.ChildNodes.Count == 0)
            {
                node.AppendChild(newNone);
            }
            else
            {
                node.InsertBefore(newNone, node.ChildNodes[index]);
            }

            return newNone;
        }

        /// <summary>
        /// Reuses an existing attribute or creates it, then returns the same element, not the
        /// attribute.
        /// </summary>
        public static XmlElement Set(this XmlElement node, string name, string value)
        {
            (node.Attributes[name] ?? node.Attributes.Append(node.OwnerDocument.CreateAttribute(name))).Value = value;

            return node;
        }
    }
}
