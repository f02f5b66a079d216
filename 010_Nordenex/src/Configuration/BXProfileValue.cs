/*
 * Holds string values under string keys and serializes them itself through IXmlSerializable. Only
 * the item children are read and written here, while the wrapping element is opened and closed
 * around them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Nordenex.Configuration
{
	/// <summary>
	/// A set of string values under string keys, kept as one per-user profile option. It is stored
	/// as XML by BXOptionManager, one &lt;item key="..."&gt;value&lt;/item&gt; element per key.
	/// </summary>
	public class BXProfileValue : IXmlSerializable
	{
		private Dictionary<string, string> values = new Dictionary<string, string>();

		public string this[string key]
		{
			// Throws KeyNotFoundException for an absent key, so probe with TryGetValue. The setter
			// overwrites any value already there.
			get { return values[key]; }
			set { values[key] = value; }
		}

		public bool ContainsKey(string key)
		{
			return values.ContainsKey(key);
		}

		public bool TryGetValue(string key, out string value)
		{
			return values.TryGetValue(key, out value);
		}

		#region IXmlSerializable
		XmlSchema IXmlSerializable.GetSchema()
		{
			return null;
		}

		void IXmlSerializable.ReadXml(XmlReader reader)
		{
			// IsEmptyElement must be read before ReadStartElement moves past the wrapper. An empty
			// wrapper has no end tag, so ReadEndElement must not run.
			bool isEmpty = reader.IsEmptyElement;
			reader.ReadStartElement();
			if (isEmpty)
				return;

			while (reader.MoveToContent() == XmlNodeType.Element)
			{
				// Elements other than item, or an item without a key, are skipped whole. If a key
				// repeats, the last value read wins.
				string key = reader.LocalName == "item" ? reader.GetAttribute("key") : null;
				if (key == null)
				{
					reader.Skip();
					continue;
				}
				values[key] = reader.ReadElementContentAsString();
			}
			reader.ReadEndElement();
		}

		void IXmlSerializable.WriteXml(XmlWriter writer)
		{
			foreach (KeyValuePair<string, string> p in values)
			{
				writer.WriteStartElement("item");
				writer.WriteAttributeString("key", p.Key);
				// A null value is written as empty text, so it reads back as an empty string
				// rather than null.
				writer.WriteString(p.Value ?? string.Empty);
				writer.WriteEndElement();
			}
		}
		#endregion
	}
}
