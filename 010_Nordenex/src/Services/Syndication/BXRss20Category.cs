/*
 * Holds an RSS 2.0 category element and moves it to and from XML: the name becomes the element's
 * text and a non-empty domain becomes an attribute. Reading replaces both fields and clears the
 * extension collections. Writing skips the attribute when the domain is empty, so an empty domain
 * and an absent one read back the same.
 */
using System;
using System.Xml;

namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// The RSS 2.0 category element: the category name as its text and an optional domain attribute.
	/// </summary>
	public class BXRss20Category : BXRss20Element
	{
		private static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName(
			"category"
			);

		private string _domain = String.Empty;
		private string _name = String.Empty;

		public BXRss20Category(IBXSyndicationElementFactory producer)
			: base(producer)
		{}

		public static BXXmlUniversalName Rss20ElementUniversalName
		{
			get
			{
				return BXRss20Category._universalName;
			}
		}

		public override BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return BXRss20Category._universalName;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				// Null is stored as empty, so GetTrimmedName and SaveToXml never meet a null name.
				_name = value != null ? value : String.Empty;
			}
		}

		/// <summary>
		/// The name without leading and trailing white space.
		/// </summary>
		public string GetTrimmedName()
		{
			return _name.Trim();
		}

		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			// The element is written by its bare local name with no namespace argument.
			writer.WriteStartElement("category");
			if (!String.IsNullOrEmpty(_domain))
				writer.WriteAttributeString("domain", _domain);
			this.SaveElementContent(_name, writer, options);
			writer.WriteEndElement();
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// When the reader is not on a category element, false is returned and no field is
			// changed.
			if (reader.MoveToContent() != XmlNodeType.Element || !BXXmlUniversalName.IsBelongsTo(Rss20ElementUniversalName, reader))
				return false;

			this.ElementExtensions.Clear();
			this.AttributeExtensions.Clear();

			// The attribute is read first, while the reader is still positioned on the start
			// element.
			_domain = ReadXmlAttributeString(reader, "domain", String.Empty);
			_name = ReadXmlElementString(reader, String.Empty);

			return true;
		}
	}
}
