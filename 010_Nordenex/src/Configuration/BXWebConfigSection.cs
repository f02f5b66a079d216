using System;
using System.Collections.Generic;
using Nordenex.DataTypes;
using System.Xml;

namespace Nordenex.Configuration
{
	/// <summary>
	/// A web.config section whose entries are "add" elements found by a key attribute; the
	/// subclass decides which attributes hold the key and the value.
	/// </summary>
	public abstract class BXWebConfigSection<T>
	{
		protected XmlNode sectionRoot;

		protected BXWebConfigSection(XmlNode sectionRoot)
		{
			if (sectionRoot == null)
				throw new ArgumentNullException("sectionRoot");
			this.sectionRoot = sectionRoot;
		}

		protected abstract void AddNode(string key, T value);

		protected abstract XmlNode FindNodeByKey(string key);

		public abstract T this[string key] { get; set; }

		/// <summary>
		/// The first child element with the name whose attributes all have the given values.
		/// </summary>
		protected XmlNode FindNode(string name, BXParamsBag<string> attributes)
		{
			foreach (XmlNode node in sectionRoot.ChildNodes)
			{
				if (node.NodeType != XmlNodeType.Element || !string.Equals(node.Name, name, StringComparison.Ordinal))
					continue;

				bool matches = true;
				if (attributes != null)
				{
					foreach (KeyValuePair<string, string> attribute in attributes)
					{
						XmlAttribute nodeAttribute = node.Attributes[attribute.Key];
						if (nodeAttribute == null || !string.Equals(nodeAttribute.Value, attribute.Value, StringComparison.Ordinal))
						{
							matches = false;
							break;
						}
					}
				}
				if (matches)
					return node;
			}
			return null;
		}

		public bool ContainsKey(string key)
		{
			return FindNodeByKey(key) != null;
		}

		/// <summary>
		/// Adds the entry, or updates the one with the same key.
		/// </summary>
		public void Add(string key, T value)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException("Is not defined!", "key");
			AddNode(key, value);
		}
	}
}
