/*
 * Models an RSS 2.0 enclosure, whose data lives entirely in its url, length and type attributes.
 * SaveToXml always writes all three, and ReadFromXml reads them back, using an empty string or 0
 * when an attribute is missing or its length is not a number.
 */
using System;
using System.Xml;

namespace Nordenex.Services.Syndication
{
	public class BXRss20ChannelItemEnclosure : BXRss20Element
	{
		private static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName(
			"enclosure"
			);

		/// <summary>
		/// The Length setter keeps this at zero or above.
		/// </summary>
		private int _length = 0;
		private string _url = String.Empty;
		private string _type = String.Empty;

		public BXRss20ChannelItemEnclosure()
			: base()
		{}

		public BXRss20ChannelItemEnclosure(IBXSyndicationElementFactory producer)
			: base(producer)
		{}

		public BXRss20ChannelItemEnclosure(XmlReader reader)
		{
			this.ReadFromXml(reader);
		}

		#region BXSyndicationItem Members

		public static BXXmlUniversalName Rss20ElementUniversalName
		{
			get
			{
				return BXRss20ChannelItemEnclosure._universalName;
			}
		}

		public override BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return BXRss20ChannelItemEnclosure._universalName;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		#endregion

		#region Location

		public int Length
		{
			get
			{
				return _length;
			}
			set
			{
				// Zero and negative values both become 0; for example, -5 is stored as 0.
				_length = value > 0 ? value : 0;
			}
		}

		public string Url
		{
			get
			{
				return _url;
			}
			set
			{
				_url = value != null ? value : String.Empty;
			}
		}

		public string Type
		{
			get
			{
				return _type;
			}
			set
			{
				_type = value != null ? value : String.Empty;
			}
		}

		#endregion

		#region Serialization

		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			// Written as an element with attributes only, no children and no extensions; an empty
			// url or type is still written as an empty attribute.
			writer.WriteStartElement("enclosure");
			writer.WriteAttributeString("url", _url);
			writer.WriteAttributeString("length", _length.ToString());
			writer.WriteAttributeString("type", _type);
			writer.WriteEndElement();
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// Returns false and leaves the fields unchanged when the reader is not on an enclosure
			// element.
			if (reader.MoveToContent() != XmlNodeType.Element || !BXXmlUniversalName.IsBelongsTo(Rss20ElementUniversalName, reader))
				return false;

			// Clear all pending extensions.
			this.ElementExtensions.Clear();
			// No extensions are read back here, so both collections are empty after a successful
			// read.
			this.AttributeExtensions.Clear();

			// read part
			_url = ReadXmlAttributeString(reader, "url", String.Empty);
			// A missing, empty or non-numeric length attribute gives 0.
			_length = ReadXmlAttributeInt32(reader, "length", 0);
			_type = ReadXmlAttributeString(reader, "type", String.Empty);

			// The reader is left on the enclosure element itself, because the attribute helpers
			// move back to it after each read.
			return true;
		}

		#endregion
	}
}
