/*
 * Holds an RSS 2.0 channel image and moves it between fields and XML. Saving writes url, title and
 * link every time, then width and height only when set and description only when non-empty. Title
 * and description go through SaveElementContent, while the others are written as plain element
 * strings. Reading resets every field and then walks the child elements once, taking the first
 * occurrence of each known name and ignoring repeats and unknown children.
 */
using System;
using System.Xml;

namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// The RSS 2.0 image element of a channel: url, title and link are required, width, height
	/// and description are optional.
	/// </summary>
	public class BXRss20ChannelImage : BXRss20Element
	{
		private static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName("image");
		string _url = String.Empty;
		string _title = String.Empty;
		string _link = String.Empty;
		/// <summary>
		/// Null means no width. The setter keeps negatives out, so a stored width is null or 0 and
		/// up.
		/// </summary>
		int? _width = null;
		int? _height = null;
		string _description = String.Empty;

		public BXRss20ChannelImage(IBXSyndicationElementFactory producer)
			: base(producer)
		{
		}

		public static BXXmlUniversalName Rss20ElementUniversalName
		{
			get { return _universalName; }
		}

		public override BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return _universalName;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public int? Width
		{
			get { return _width; }
			// Negative values and null both clear the width.
			set { _width = ((value == null) || (value.Value < 0)) ? null : value; }
		}

		public int? Height
		{
			get { return _height; }
			set { _height = ((value == null) || (value.Value < 0)) ? null : value; }
		}

		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement("image");

			writer.WriteElementString("url", _url);

			writer.WriteStartElement("title");
			this.SaveElementContent(_title, writer, options);
			writer.WriteEndElement();

			writer.WriteElementString("link", _link);

			if (_width != null)
				writer.WriteElementString("width", _width.Value.ToString());

			if (_height != null)
				writer.WriteElementString("height", _height.Value.ToString());

			if (!String.IsNullOrEmpty(_description))
			{
				writer.WriteStartElement("description");
				this.SaveElementContent(_description, writer, options);
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if ((reader.MoveToContent() != XmlNodeType.Element) || !BXXmlUniversalName.IsBelongsTo(Rss20ElementUniversalName, reader))
				return (false);

			this.ElementExtensions.Clear();
			this.AttributeExtensions.Clear();

			// Fields are reset before reading, so children missing from this element don't keep
			// values from an earlier read.
			_url = _title = _link = _description = String.Empty;
			_width = _height = null;

			// A self-closing image element leaves all fields empty and still counts as read.
			if (reader.IsEmptyElement)
				return (true);

			// ReadSubtree limits the loop to this element's content. Once the subreader is
			// disposed, the outer reader stays on the image's end tag.
			using (XmlReader subReader = reader.ReadSubtree())
			{
				// Bit mask of names already taken: bit 0 url, 1 title, 2 link, 3 width, 4 height,
				// 5 description. For example, after url and link, read is 1 | 4 = 5, so a second
				// url is skipped.
				int read = 0;
				subReader.MoveToContent();
				// Consumes the image start tag so the loop begins on its first child node.
				subReader.ReadStartElement();

				do
				{
					// In a do-while, continue still runs subReader.Read(), so text and whitespace
					// nodes are stepped over.
					if (subReader.NodeType != XmlNodeType.Element)
						continue;

					if (((read & (1 << 0)) == 0) && String.Equals(subReader.Name, "url", StringComparison.Ordinal))
					{
						_url = this.ReadXmlElementString(subReader, String.Empty);
						read |= (1 << 0);
					}
					else if (((read & (1 << 1)) == 0) && String.Equals(subReader.Name, "title", StringComparison.Ordinal))
					{
						_title = this.ReadXmlElementString(subReader, String.Empty);
						read |= (1 << 1);
					}
					else if (((read & (1 << 2)) == 0) && String.Equals(subReader.Name, "link", StringComparison.Ordinal))
					{
						_link = this.ReadXmlElementString(subReader, String.Empty);
						read |= (1 << 2);
					}
					else if (((read & (1 << 3)) == 0) && String.Equals(subReader.Name, "width", StringComparison.Ordinal))
					{
						// -1 marks a missing or bad number; the setter turns it into null.
						this.Width = this.ReadXmlElementInt32(subReader, -1);
						read |= (1 << 3);
					}
					else if (((read & (1 << 4)) == 0) && String.Equals(subReader.Name, "height", StringComparison.Ordinal))
					{
						this.Height = this.ReadXmlElementInt32(subReader, -1);
						read |= (1 << 4);
					}
					else if (((read & (1 << 5)) == 0) && String.Equals(subReader.Name, "description", StringComparison.Ordinal))
					{
						_description = this.ReadXmlElementString(subReader, String.Empty);
						read |= (1 << 5);
					}
				} while (subReader.Read());
			}

			return (true);
		}
	}
}
