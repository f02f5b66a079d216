using System;
using System.Xml;

namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// The RSS 2.0 guid element: a string that identifies the item, and the isPermaLink attribute
	/// telling whether that string is a url of the item (true when the attribute is absent).
	/// </summary>
	public class BXRss20ChannelItemGuid : BXRss20Element
	{
		private static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName(
			"guid"
			);

		private string _guid = String.Empty;
		private bool _isPermaLink = true;

		public BXRss20ChannelItemGuid()
			: base()
		{}

		public BXRss20ChannelItemGuid(IBXSyndicationElementFactory producer)
			: base(producer)
		{}

		public static BXXmlUniversalName Rss20ElementUniversalName
		{
			get
			{
				return BXRss20ChannelItemGuid._universalName;
			}
		}

		public override BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return BXRss20ChannelItemGuid._universalName;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public string Guid
		{
			get
			{
				return _guid;
			}
			set
			{
				_guid = value != null ? value : String.Empty;
			}
		}

		public bool IsPermaLink
		{
			get
			{
				return _isPermaLink;
			}
			set
			{
				_isPermaLink = value;
			}
		}

		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement("guid");
			// The attribute is written only for false, since true is the default.
			if (!_isPermaLink)
				writer.WriteAttributeString("isPermaLink", "false");
			writer.WriteString(_guid);
			writer.WriteEndElement();
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (reader.MoveToContent() != XmlNodeType.Element || !BXXmlUniversalName.IsBelongsTo(Rss20ElementUniversalName, reader))
				return false;

			this.ElementExtensions.Clear();
			this.AttributeExtensions.Clear();

			_isPermaLink = ReadXmlAttributeBoolean(reader, "isPermaLink", true);
			_guid = ReadXmlElementString(reader, String.Empty);

			return true;
		}
	}
}
