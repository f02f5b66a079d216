/*
 * Models a single RSS 2.0 item and converts it to and from XML. SaveToXml writes the fields in a
 * fixed order: title, link and description are always written, and the rest only when set.
 * ReadFromXml resets every field, fills them from the item's children, and keeps unrecognised
 * children as element extensions. String setters turn null into an empty string, so both
 * directions can rely on those fields never being null. Enclosure, guid and source are child
 * objects that save themselves, and ReadFromXml builds them through DefaultFactory.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace Nordenex.Services.Syndication
{
	public class BXRss20ChannelItem : BXRss20Element
	{
		/// <summary>
		/// Shared by Rss20ElementUniversalName and XmlUniversalName. ReadFromXml accepts only an
		/// element matching this name, and the item collection's Create passes it to the factory to
		/// get an item.
		/// </summary>
		private static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName(
			"item"
			);

		private string _title = String.Empty;
		private string _link = String.Empty;
		private string _description = String.Empty;
		private string _author = String.Empty;
		private BXRss20CategoryCollection _categories;
		private string _comments = String.Empty;
		private BXRss20ChannelItemEnclosure _enclosure;
		private BXRss20ChannelItemGuid _guid;
		private DateTime? _pubDate = null;
		/// <summary>
		/// Holds the raw pubDate text from the last read. The PubDate setter never updates it, so
		/// after a date is assigned this still holds the old text, which is empty on a new object.
		/// </summary>
		private string _pubDateString = String.Empty;
		/// <summary>
		/// Stops at seconds. SaveToXml appends " UT" after converting to UTC, so 08:00 UTC on 2 Oct
		/// 2002 is written as "Wed, 02 Oct 2002 08:00:00 UT", which the RFC 1123 pattern in
		/// BXSyndicationXmlHelpler reads back as UTC.
		/// </summary>
		static private string _rfc822Format = "ddd, dd MMM yyyy HH:mm:ss";
		private BXRss20ChanneltemSource _source;

		public BXRss20ChannelItem()
			: base()
		{}

		public BXRss20ChannelItem(IBXSyndicationElementFactory producer)
			: base(producer)
		{}

		/// <summary>
		/// ReadFromXml's result is ignored: if the reader is not on an item element, the object
		/// keeps its empty defaults.
		/// </summary>
		public BXRss20ChannelItem(XmlReader reader)
		{
			this.ReadFromXml(reader);
		}

		#region BXSyndicationItem Members

		public static BXXmlUniversalName Rss20ElementUniversalName
		{
			get
			{
				return BXRss20ChannelItem._universalName;
			}
		}

		public override BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return BXRss20ChannelItem._universalName;
			}
			set
			{
				// The element name is fixed to "item", so any attempt to set it is refused.
				throw new NotSupportedException();
			}
		}

		#endregion

		#region Title

		public string Title
		{
			get
			{
				return _title;
			}
			set
			{
				// Every string setter in this class applies the same null-to-empty rule.
				_title = value != null ? value : String.Empty;
			}
		}

		#endregion

		#region Link

		public string Link
		{
			get
			{
				return _link;
			}
			set
			{
				_link = value != null ? value : String.Empty;
			}
		}

		#endregion

		#region Description

		public string Description
		{
			get
			{
				return _description;
			}
			set
			{
				_description = value != null ? value : String.Empty;
			}
		}

		#endregion

		#region Author

		public string Author
		{
			get
			{
				return _author;
			}
			set
			{
				_author = value != null ? value : String.Empty;
			}
		}

		#endregion

		#region Categories

		public BXRss20CategoryCollection Categories
		{
			get
			{
				// Created on first access with the inherited factory. SaveToXml and ReadFromXml
				// both go through this property, so they create the collection when needed.
				return _categories ?? (_categories = new BXRss20CategoryCollection(_producer));
			}
		}

		#endregion

		#region Comments

		public string Comments
		{
			get
			{
				return _comments;
			}
			set
			{
				_comments = value != null ? value : String.Empty;
			}
		}

		#endregion

		#region Enclosure

		public BXRss20ChannelItemEnclosure Enclosure
		{
			get
			{
				return _enclosure;
			}
			set
			{
				_enclosure = value;
			}
		}

		#endregion

		#region Guid

		public BXRss20ChannelItemGuid Guid
		{
			get
			{
				return _guid;
			}
			set
			{
				_guid = value;
			}
		}

		#endregion

		#region PubDate

		public DateTime? PubDate
		{
			get
			{
				return _pubDate;
			}
			set
			{
				_pubDate = value;
			}
		}

		/// <summary>
		/// Read-only and filled only by ReadFromXml, even when the text could not be parsed and
		/// PubDate is null.
		/// </summary>
		public string PubDateString
		{
			get
			{
				return _pubDateString;
			}
		}

		#endregion

		#region Source

		public BXRss20ChanneltemSource Source
		{
			get
			{
				return _source;
			}
			set
			{
				_source = value;
			}
		}

		#endregion

		#region Serialization

		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			// Title, link and description are written even when empty. Title, description and
			// author go through SaveElementContent with the options, while link and comments are
			// written as plain element strings.
			writer.WriteStartElement("item");

			// save attribute extensions
			this.SaveAttributeExtensionsToXml(writer, options);

			writer.WriteStartElement("title");
			this.SaveElementContent(_title, writer, options);
			writer.WriteEndElement();
			writer.WriteElementString("link", _link);
			writer.WriteStartElement("description");
			this.SaveElementContent(_description, writer, options);
			writer.WriteEndElement();

			// save optional element author
			if (!String.IsNullOrEmpty(_author))
			{
				writer.WriteStartElement("author");
				this.SaveElementContent(_author, writer, options);
				writer.WriteEndElement();
			}

			// save optional collection of category
			IList<BXRss20Category> categs = this.Categories;
			if (categs.Count > 0)
			{
				for (int i = 0; i < categs.Count; i++)
				{
					categs[i].SaveToXml(writer, options);
				}
			}

			// save optional element comments
			if (!String.IsNullOrEmpty(_comments))
				writer.WriteElementString("comments", _comments);

			// save optional element enclosure
			if (_enclosure != null)
				_enclosure.SaveToXml(writer, options);
			// save optional element guid
			if (_guid != null)
				_guid.SaveToXml(writer, options);

			// save optional element pubDate
			if (_pubDate.HasValue)
			{
				// ToUniversalTime treats a value of Unspecified kind as local time; values
				// produced by ReadFromXml already have Kind Utc and pass through unchanged.
				writer.WriteElementString(
					"pubDate",
					_pubDate.Value.ToUniversalTime().ToString(_rfc822Format, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat) + " UT"
					);
			}

			// save optional element source
			if (_source != null)
				_source.SaveToXml(writer, options);

			// save element extensions
			this.SaveElementExtensionsToXml(writer, options);

			writer.WriteEndElement();
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// Returns false before touching any state, so a failed call leaves the previous
			// content intact.
			if (reader.MoveToContent() != XmlNodeType.Element || !BXXmlUniversalName.IsBelongsTo(Rss20ElementUniversalName, reader))
				return false;

			// Clear all pending extensions.
			this.ElementExtensions.Clear();
			// Together with the field resets below, this makes a read replace the whole item, so
			// one object can be reused without mixing data from two items; children that are
			// absent leave their field empty or null.
			this.AttributeExtensions.Clear();

			// read part
			_title = _link = _description = _author = _comments = _pubDateString = String.Empty;
			_enclosure = null;
			_guid = null;
			_source = null;
			_pubDate = null;

			// Cleared so that repeated reads do not append to categories from an earlier read.
			if (this.Categories.Count > 0)
				this.Categories.Clear();

			// read any attributes.
			this.ReadAttributeExtensionsFromXml(reader, null);

			// IsEmpty element has no child element
			if (reader.IsEmptyElement)
				return true;

			// The subtree reader stops at the item's end tag, so the loop cannot run into sibling
			// elements; disposing it leaves the outer reader on that end tag.
			using (XmlReader subTreeReader = reader.ReadSubtree())
			{
				// Holds one bit per single-valued child: 1 title, 2 link, 4 description, 8 author,
				// 16 comments, 32 enclosure, 64 guid, 128 pubDate, 256 source. Once a bit is set,
				// a repeat of that child falls through to ReadElementExtension; for example, two
				// title elements give _title from the first and an extension for the second.
				int flag = 0;

				// This is fictive reader, so we have to move to content.
				subTreeReader.MoveToContent();
				// read TOP element
				subTreeReader.ReadStartElement();

				// After ReadStartElement the subtree reader sits on the item's first child. Each
				// branch reads from there, and Read then moves on until the subtree ends.
				do
				{
					if (subTreeReader.NodeType == XmlNodeType.Element)
					{
						// any element is optional
						if (String.Equals(subTreeReader.Name, "category", StringComparison.Ordinal))
						{
							// Category has no flag bit, so any number of category elements are
							// added, each through the collection's Create.
							this.Categories.Create().ReadFromXml(subTreeReader);
						}
						else if ((flag & 1) == 0 && String.Equals(subTreeReader.Name, "title", StringComparison.Ordinal))
						{
							_title = ReadXmlElementString(subTreeReader, String.Empty);
							flag |= 1;
						}
						else if ((flag & 2) == 0 && String.Equals(subTreeReader.Name, "link", StringComparison.Ordinal))
						{
							_link = ReadXmlElementString(subTreeReader, String.Empty);
							flag |= 2;
						}
						else if ((flag & 4) == 0 && String.Equals(subTreeReader.Name, "description", StringComparison.Ordinal))
						{
							_description = ReadXmlElementString(subTreeReader, String.Empty);
							flag |= 4;
						}
						else if ((flag & 8) == 0 && String.Equals(subTreeReader.Name, "author", StringComparison.Ordinal))
						{
							_author = ReadXmlElementString(subTreeReader, String.Empty);
							flag |= 8;
						}
						else if ((flag & 16) == 0 && String.Equals(subTreeReader.Name, "comments", StringComparison.Ordinal))
						{
							_comments = ReadXmlElementString(subTreeReader, String.Empty);
							flag |= 16;
						}
						else if ((flag & 32) == 0 && String.Equals(subTreeReader.Name, "enclosure", StringComparison.Ordinal))
						{
							// The factory chooses the concrete type; the cast throws if it returns
							// anything that is not an enclosure.
							_enclosure = (BXRss20ChannelItemEnclosure)this.DefaultFactory.CreateInstance(BXRss20ChannelItemEnclosure.Rss20ElementUniversalName);
							_enclosure.ReadFromXml(subTreeReader);
							flag |= 32;
						}
						else if ((flag & 64) == 0 && String.Equals(subTreeReader.Name, "guid", StringComparison.Ordinal))
						{
							_guid = (BXRss20ChannelItemGuid)this.DefaultFactory.CreateInstance(BXRss20ChannelItemGuid.Rss20ElementUniversalName);
							_guid.ReadFromXml(subTreeReader);
							flag |= 64;
						}
						else if ((flag & 128) == 0 && String.Equals(subTreeReader.Name, "pubDate", StringComparison.Ordinal))
						{
							// All supported date formats are tried. If parsing fails, _pubDate
							// becomes null while _pubDateString still receives the raw text.
							_pubDate = ReadXmlElementDateTime(subTreeReader, BXSyndicationDateTimeFormat.All, out _pubDateString, null);
							flag |= 128;
						}
						else if ((flag & 256) == 0 && String.Equals(subTreeReader.Name, "source", StringComparison.Ordinal))
						{
							_source = (BXRss20ChanneltemSource)this.DefaultFactory.CreateInstance(BXRss20ChanneltemSource.Rss20ElementUniversalName);
							_source.ReadFromXml(subTreeReader);
							flag |= 256;
						}
						else
						{
							// Collect unknown extensions
							this.ReadElementExtension(subTreeReader);
						}
					}
				} while (subTreeReader.Read());
			}

			// True means the reader was on an item and the fields now reflect it; an empty item
			// element returns true earlier, with all fields left reset.
			return true;
		}

		#endregion
	}
}
