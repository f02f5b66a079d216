using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Nordenex.Catalog
{
	/// <summary>
	/// The name of a price type in one locale; a price type keeps these in its LocalizationXml
	/// as sibling "localization" elements.
	/// </summary>
	public class BXCatalogPriceTypeLocalizationInfo : IXmlSerializable
	{
		string localeName = String.Empty;
		string name = String.Empty;

		public BXCatalogPriceTypeLocalizationInfo(string localeName, string name)
		{
			LocaleName = localeName;
			Name = name;
		}

		/// <summary>
		/// Reads the element the reader stands on; any other node leaves the info empty.
		/// </summary>
		public BXCatalogPriceTypeLocalizationInfo(XmlReader reader)
		{
			if (reader != null)
				ReadXml(reader);
		}

		public string LocaleName
		{
			get { return localeName; }
			set { localeName = value ?? String.Empty; }
		}

		public string Name
		{
			get { return name; }
			set { name = value ?? String.Empty; }
		}

		/// <summary>
		/// An info without a name says nothing; the locale alone does not count.
		/// </summary>
		public bool IsEmpty()
		{
			return name.Length == 0;
		}

		public XmlSchema GetSchema() { return null; }

		public void ReadXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (reader.NodeType != XmlNodeType.Element || !String.Equals("localization", reader.Name, StringComparison.Ordinal))
				return;

			localeName = reader.GetAttribute("localeName") ?? String.Empty;
			name = reader.GetAttribute("name") ?? String.Empty;
		}

		public void WriteXml(XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement("localization");
			writer.WriteAttributeString("localeName", localeName);
			writer.WriteAttributeString("name", name);
			writer.WriteEndElement();
		}
	}
}
