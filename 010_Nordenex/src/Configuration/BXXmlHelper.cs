using System;
using System.Xml;

namespace Nordenex.Configuration
{
	/// <summary>
	/// Finds and creates elements of a configuration document by their path.
	/// </summary>
	public class BXXmlHelper
	{
		/// <summary>
		/// Returns the element at the path, such as @"configuration\system.web\httpModules", creating
		/// every missing element on the way. Each step takes the first child element with that name.
		/// </summary>
		public XmlNode EnsureNodeByPath(string path, XmlDocument document)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (document == null)
				throw new ArgumentNullException("document");

			XmlNode node = document;
			foreach (string name in path.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				XmlNode child = null;
				foreach (XmlNode n in node.ChildNodes)
				{
					if (n.NodeType == XmlNodeType.Element && string.Equals(n.Name, name, StringComparison.Ordinal))
					{
						child = n;
						break;
					}
				}

				if (child == null)
					child = node.AppendChild(document.CreateElement(name, node.NamespaceURI));

				node = child;
			}
			return node;
		}
	}
}
