using System;
using System.Xml;

namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// Represents the content:encoded element that holds the full (HTML) content of a news entry.
	/// </summary>
	public class BXContentEncoded : BXContentElement
	{
		private static readonly BXXmlUniversalName universalName = new BXXmlUniversalName("encoded", XmlNameSpace.Uri);

		private string value = string.Empty;

		/// <summary>
		/// Initializes a new instance of the BXContentEncoded class.
		/// </summary>
		public BXContentEncoded()
		{
		}

		/// <summary>
		/// Initializes a new instance of the BXContentEncoded class with the factory that created it.
		/// </summary>
		public BXContentEncoded(IBXSyndicationElementFactory producer)
			: base(producer)
		{
		}

		/// <summary>
		/// Universal name of the element.
		/// </summary>
		public static BXXmlUniversalName ContentElementUniversalName
		{
			get
			{
				return universalName;
			}
		}

		/// <summary>
		/// The element name is fixed, and setting it throws.
		/// </summary>
		public override BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return universalName;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Full content of the entry.
		/// </summary>
		public string Value
		{
			get
			{
				return value;
			}
			set
			{
				this.value = (value == null) ? string.Empty : value;
			}
		}

		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement(XmlUniversalName.XmlLocalName, XmlUniversalName.XmlNameSpace);
			SaveElementContent(value, writer, options);
			writer.WriteEndElement();
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (reader.MoveToContent() != XmlNodeType.Element || !BXXmlUniversalName.IsBelongsTo(XmlUniversalName, reader))
				return false;

			ElementExtensions.Clear();
			AttributeExtensions.Clear();

			value = ReadXmlElementString(reader, string.Empty);
			return true;
		}
	}
}
