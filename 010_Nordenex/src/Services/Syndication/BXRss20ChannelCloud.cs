/*
 * Holds the five attributes of an RSS 2.0 cloud element and reads or writes them. Writing always
 * emits all five attributes, empty strings and port 0 included, and the element gets no content.
 * Reading replaces every field, falls back to empty strings and port 0 for missing attributes, and
 * clears the extension collections first.
 */
using System;
using System.Xml;

namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// The RSS 2.0 cloud element: a web service that announces updates of the channel, described
	/// by its attributes.
	/// </summary>
	public class BXRss20ChannelCloud : BXRss20Element
	{
		private static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName(
			"cloud"
			);

		private string _domain = String.Empty;
		/// <summary>
		/// 0 is the default and the value used when a read finds no port attribute.
		/// </summary>
		private int _port = 0;
		private string _path = String.Empty;
		private string _registerProcedure = String.Empty;
		private string _protocol = String.Empty;

		public BXRss20ChannelCloud(IBXSyndicationElementFactory producer)
			: base(producer)
		{}

		public static BXXmlUniversalName Rss20ElementUniversalName
		{
			get
			{
				return BXRss20ChannelCloud._universalName;
			}
		}

		public override BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return BXRss20ChannelCloud._universalName;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement("cloud");
			writer.WriteAttributeString("domain", _domain);
			// Port 0 is written as "0" rather than left out.
			writer.WriteAttributeString("port", _port.ToString());
			writer.WriteAttributeString("path", _path);
			writer.WriteAttributeString("registerProcedure", _registerProcedure);
			writer.WriteAttributeString("protocol", _protocol);
			writer.WriteEndElement();
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// Non-element content or another element name returns false and leaves every field as
			// it was.
			if (reader.MoveToContent() != XmlNodeType.Element || !BXXmlUniversalName.IsBelongsTo(Rss20ElementUniversalName, reader))
				return false;

			this.ElementExtensions.Clear();
			this.AttributeExtensions.Clear();

			_domain = ReadXmlAttributeString(reader, "domain", String.Empty);
			_port = ReadXmlAttributeInt32(reader, "port", 0);
			_path = ReadXmlAttributeString(reader, "path", String.Empty);
			_registerProcedure = ReadXmlAttributeString(reader, "registerProcedure", String.Empty);
			_protocol = ReadXmlAttributeString(reader, "protocol", String.Empty);

			return true;
		}
	}
}
