/*
 * Models one RSS 2.0 channel and turns it into XML and back. The channel holds its text fields,
 * two optional dates, categories, items and optional child elements such as cloud and image.
 * SaveToXml writes the standard children in a fixed order, then extension elements, then items.
 * When no ParentFeed is set, it also wraps the channel in the RSS document start and end.
 * ReadFromXml clears all state and then fills it from a channel subtree, using a bitmask so that
 * only the first occurrence of each single-valued child is taken. BXRss20ChannelCollection is a
 * plain list of channels with a helper that creates and adds one.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// Представляет элемент канала RSS 2.0.
	/// </summary>
	public class BXRss20Channel : BXRss20Element
	{
		#region Поля

		/// <summary>
		/// One static name shared by every instance; both Rss20ElementUniversalName and the
		/// XmlUniversalName override return it, and ReadFromXml uses it to recognise a channel
		/// element.
		/// </summary>
		private static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName("channel");

		// Основные.
		private string _title = string.Empty;
		private string _description = string.Empty;
		private string _link = string.Empty;
		private string _language = string.Empty;
		private string _copyright = string.Empty;
		private string _managingEditor = string.Empty;
		private string _webMaster = string.Empty;
		private DateTime? _pubDate = null;
		private DateTime? _lastBuildDate = null;
		/// <summary>
		/// Raw date text captured while reading, so an unparseable pubDate or lastBuildDate still
		/// keeps its original string; SaveToXml never writes these, only the DateTime values.
		/// </summary>
		private string _pubDateString = string.Empty;
		private string _lastBuildDateString = string.Empty;
		private BXRss20CategoryCollection _categories;

		// Дополнительные.
		private string _generator = "Nordenex ASP.NET CMS";
		/// <summary>
		/// Generator and Docs start non-empty, so a fresh channel writes both elements; ReadFromXml
		/// resets them to empty, so a channel read from XML writes them only if the source had
		/// them.
		/// </summary>
		private string _docs = "http://cyber.law.harvard.edu/rss/rss.html";
		private BXRss20ChannelCloud _cloud;
		private int? _ttl = null;
		private BXRss20ChannelImage _image;
		private string _rating = string.Empty;
		private BXRss20ChannelTextInput _textInput;
		private BXRss20ChannelSkipHours _skipHours;
		private BXRss20ChannelSkipDays _skipDays;
		private BXRss20ChannelItemCollection _items;

		/// <summary>
		/// Null means the channel is the root of the output, which makes SaveToXml add the RSS
		/// document start and end around it.
		/// </summary>
		private BXRss20Feed _parentFeed = null;
		/// <summary>
		/// Together with ToUniversalTime and the appended " UT", this gives a weekday abbreviation,
		/// two-digit day, month abbreviation, four-digit year and 24-hour time, then the zone;
		/// InvariantCulture keeps the day and month names in English whatever the thread culture
		/// is.
		/// </summary>
		private static readonly string _rfc822Format = "ddd, dd MMM yyyy HH:mm:ss";

		#endregion

		#region Конструкторы

		public BXRss20Channel()
		{
		}

		public BXRss20Channel(IBXSyndicationElementFactory producer)
			: base(producer)
		{
		}

		/// <summary>
		/// The result of ReadFromXml is ignored here; if the reader is not on a channel or an rss
		/// element, the instance keeps its default values.
		/// </summary>
		public BXRss20Channel(XmlReader reader)
		{
			ReadFromXml(reader);
		}

		#endregion

		/// <summary>
		/// Возвращает уточняемое имя элемента канала RSS 2.0 (rss/channel).
		/// </summary>
		/// <value>
		/// Уточняемое имя элемента.
		/// </value>
		public static BXXmlUniversalName Rss20ElementUniversalName
		{
			get { return _universalName; }
		}

		/// <summary>
		/// Возвращает или задает уточняемое имя элемента.
		/// </summary>
		/// <value>
		/// Уточняемое имя элемента.
		/// </value>
		public override BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return _universalName;
			}
			set
			{
				// The name is fixed to "channel" for this type, so any attempt to change it
				// throws.
				throw new NotSupportedException();
			}
		}

		public static BXRss20Channel Create(IBXSyndicationElementFactory factory)
		{
			// Uses the given factory, or BXRss20ElementFactory.Current when it is null; the cast
			// assumes the factory maps the channel name to this type.
			return (BXRss20Channel)(factory ?? BXRss20ElementFactory.Current).CreateInstance(Rss20ElementUniversalName);
		}

		#region Свойства

		#region Основные

		public string Title
		{
			get { return _title; }
			set { _title = value ?? string.Empty; }
		}

		public string Description
		{
			get { return _description; }
			set { _description = value ?? string.Empty; }
		}

		public string Link
		{
			get { return _link; }
			set { _link = value ?? string.Empty; }
		}

		public string Language
		{
			get { return _language; }
			// Null, empty or values rejected by CheckLanguage are all stored as empty, and an
			// empty language is omitted on save.
			set { _language = ((string.IsNullOrEmpty(value) == false) && BXSyndicationXmlHelpler.CheckLanguage(value)) ? value : string.Empty; }
		}

		public string Copyright
		{
			get { return _copyright; }
			set { _copyright = value ?? string.Empty; }
		}

		public string ManagingEditor
		{
			get { return _managingEditor; }
			set { _managingEditor = value ?? string.Empty; }
		}

		public string WebMaster
		{
			get { return _webMaster; }
			set { _webMaster = value ?? string.Empty; }
		}

		public DateTime? PubDate
		{
			get { return _pubDate; }
			set { _pubDate = value; }
		}

		public DateTime? LastBuildDate
		{
			get { return _lastBuildDate; }
			set { _lastBuildDate = value; }
		}

		/// <summary>
		/// Read-only; filled only by ReadFromXml, and setting PubDate does not change it.
		/// </summary>
		public string PubDateString
		{
			get { return _pubDateString; }
		}

		public string LastBuildDateString
		{
			get { return _lastBuildDateString; }
		}

		public BXRss20CategoryCollection Categories
		{
			// Created on first access with the producer of this element, so reading Categories
			// never returns null; SaveToXml and ReadFromXml both rely on that.
			get { return _categories ?? (_categories = new BXRss20CategoryCollection(_producer)); }
		}

		#endregion

		#region Дополнительные

		public string Generator
		{
			get { return _generator; }
			set { _generator = value ?? string.Empty; }
		}

		public string Docs
		{
			get { return _docs; }
			set { _docs = value ?? string.Empty; }
		}

		public BXRss20ChannelCloud Cloud
		{
			get { return _cloud; }
			set { _cloud = value; }
		}

		public int? Ttl
		{
			get { return _ttl; }
			// Negative values become null, which removes the ttl element from the output; for
			// example, -5 is stored as null, while 0 is kept and written.
			set { _ttl = ((value == null) || (value.Value < 0)) ? null : value; }
		}

		public BXRss20ChannelImage Image
		{
			get { return _image; }
			set { _image = value; }
		}

		public string Rating
		{
			get { return _rating; }
			set { _rating = value ?? string.Empty; }
		}

		public BXRss20ChannelTextInput TextInput
		{
			get { return _textInput; }
			set { _textInput = value; }
		}

		public BXRss20ChannelSkipHours SkipHours
		{
			get { return _skipHours; }
			set { _skipHours = value; }
		}

		public BXRss20ChannelSkipDays SkipDays
		{
			get { return _skipDays; }
			set { _skipDays = value; }
		}

		public BXRss20ChannelItemCollection Items
		{
			get { return _items ?? (_items = new BXRss20ChannelItemCollection(_producer)); }
		}

		#endregion

		
		public BXRss20Feed ParentFeed
		{
			get { return _parentFeed; }
			set { _parentFeed = value; }
		}

		#endregion

		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			// The check runs before anything else is written, so the RSS start tag comes before
			// the channel element.
			if (_parentFeed == null)
			{
				// Канал является корневым... сохраняем начало документа RSS.
				BXRss20Feed.WriteStartXmlTag(writer);
			}

			writer.WriteStartElement("channel");

			SaveAttributeExtensionsToXml(writer, options);
			
			// Основные.
			writer.WriteStartElement("title"); SaveElementContent(_title, writer, options); writer.WriteEndElement();
			// Title and description pass through SaveElementContent with the options, while link
			// is written as a plain string; these three are always written, even when they are
			// empty.
			writer.WriteElementString("link", _link);
			writer.WriteStartElement("description"); SaveElementContent(_description, writer, options); writer.WriteEndElement();

			#region Не обязательны

			// From here on, every element is written only when it has a value, so empty strings
			// and null objects leave no trace in the output.
			if (string.IsNullOrEmpty(_language) == false)
				writer.WriteElementString("language", _language);

			if (string.IsNullOrEmpty(_copyright) == false)
			{
				writer.WriteStartElement("copyright");
				SaveElementContent(_copyright, writer, options);
				writer.WriteEndElement();
			}

			if (string.IsNullOrEmpty(_managingEditor) == false)
			{
				writer.WriteStartElement("managingEditor");
				SaveElementContent(_managingEditor, writer, options);
				writer.WriteEndElement();
			}

			if (string.IsNullOrEmpty(_webMaster) == false)
			{
				writer.WriteStartElement("webMaster");
				SaveElementContent(_webMaster, writer, options);
				writer.WriteEndElement();
			}

			// NOTE: Конвертация прописного "z" в "UT" сделана для большей совместимости.
			if (_pubDate != null)
				writer.WriteElementString("pubDate", _pubDate.Value.ToUniversalTime().ToString(_rfc822Format, CultureInfo.InvariantCulture.DateTimeFormat) + " UT");
			
			// NOTE: Конвертация прописного "z" в "UT" сделана для большей совместимости.
			if (_lastBuildDate != null)
				writer.WriteElementString("lastBuildDate", _lastBuildDate.Value.ToUniversalTime().ToString(_rfc822Format, CultureInfo.InvariantCulture.DateTimeFormat) + " UT");

			// Категории.
			var categories = Categories;
			// Categories come after the dates; the order of elements in the output follows the
			// order of the collection.
			if (categories.Count > 0)
			{
				for (int i = 0; i < categories.Count; i++)
					categories[i].SaveToXml(writer, options);
			}

			#endregion

			// Дополнительные.
			if (string.IsNullOrEmpty(_generator) == false)
			{
				writer.WriteStartElement("generator");
				SaveElementContent(_generator, writer, options);
				writer.WriteEndElement();
			}

			if (string.IsNullOrEmpty(_docs) == false)
				writer.WriteElementString("docs", _docs);

			if (_cloud != null)
				_cloud.SaveToXml(writer, options);

			if (_ttl != null)
				writer.WriteElementString("ttl", _ttl.Value.ToString());

			if (_image != null)
				_image.SaveToXml(writer, options);

			if (string.IsNullOrEmpty(_rating) == false)
				writer.WriteElementString("rating", _rating);

			if (_textInput != null)
				_textInput.SaveToXml(writer, options);

			if (_skipHours != null)
				_skipHours.SaveToXml(writer, options);

			if (_skipDays != null)
				_skipDays.SaveToXml(writer, options);

			// Extension elements are placed after all standard channel children and before the
			// items, so items are always the last children of channel.
			SaveElementExtensionsToXml(writer, options);

			// Элементы.
			var items = Items;
			for (int i = 0; i < items.Count; i++)
				items[i].SaveToXml(writer, options);

			writer.WriteEndElement();
			// This second WriteEndElement closes the element opened by
			// BXRss20Feed.WriteStartXmlTag above, and only a root channel writes it.
			if (_parentFeed == null)
			{
				// Канал является корневым... сохраняем конец документа RSS.
				writer.WriteEndElement();
			}
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// MoveToContent skips whitespace, comments and the XML declaration; if the first
			// content node is not an element, nothing is changed and false is returned.
			if (reader.MoveToContent() != XmlNodeType.Element)
				return false;

			// A reader placed on the rss root is moved down to its first channel descendant, so
			// both a whole document and a bare channel element are accepted.
			if (string.Equals(reader.LocalName, "rss", StringComparison.Ordinal))
				reader.ReadToDescendant(Rss20ElementUniversalName.XmlLocalName);

			// This check runs before any state is cleared, so a failed read leaves the existing
			// channel untouched.
			if (BXXmlUniversalName.IsBelongsTo(Rss20ElementUniversalName, reader) == false)
				return false;

			ElementExtensions.Clear();
			AttributeExtensions.Clear();
			// Every text field is reset, including generator and docs, which lose their
			// constructor defaults here.
			_title = _link = _description = _language = _copyright = _managingEditor = _webMaster = _pubDateString = _lastBuildDateString = _generator = _docs = _rating = string.Empty;
			_pubDate = _lastBuildDate = null;
			if (Categories.Count > 0)
				Categories.Clear();
			if (Items.Count > 0)
				Items.Clear();
			_cloud = null;
			_ttl = null;
			_image = null;
			_textInput = null;
			_skipHours = null;
			_skipDays = null;

			// Attributes are read while the reader is still on the channel element itself, before
			// the subtree reader moves inside it.
			ReadAttributeExtensionsFromXml(reader, null);

			using (var subreader = reader.ReadSubtree())
			{
				int readedElements = 0;
				subreader.MoveToContent();
				// ReadSubtree confines reading to this channel, so child readers cannot run past
				// its end tag; ReadStartElement steps past the channel start tag onto its first
				// child.
				subreader.ReadStartElement();
				do
				{
					if (subreader.NodeType == XmlNodeType.Element)
					{
						// Item and category are checked first and have no bit, because they may
						// repeat; each occurrence creates a new collection entry.
						if (string.Equals(subreader.Name, "item", StringComparison.Ordinal))
							Items.Create().ReadFromXml(subreader);
						else if (string.Equals(subreader.Name, "category", StringComparison.Ordinal))
							Categories.Create().ReadFromXml(subreader);
						else if (((readedElements & 1) == 0) && string.Equals(subreader.Name, "title", StringComparison.Ordinal))
						{
							// Bit 1 marks title as read. A second title finds the bit set and
							// falls through to the extension branch; for example, after title and
							// link, readedElements is 3.
							_title = ReadXmlElementString(subreader, string.Empty);
							readedElements |= 1;
						}
						else if (((readedElements & 2) == 0) && string.Equals(subreader.Name, "link", StringComparison.Ordinal))
						{
							_link = ReadXmlElementString(subreader, string.Empty);
							readedElements |= 2;
						}
						else if (((readedElements & 4) == 0) && string.Equals(subreader.Name, "description", StringComparison.Ordinal))
						{
							_description = ReadXmlElementString(subreader, string.Empty);
							readedElements |= 4;
						}
						else if (((readedElements & 8) == 0) && string.Equals(subreader.Name, "language", StringComparison.Ordinal))
						{
							// Assigned to the field directly, so the CheckLanguage filter in the
							// Language setter does not apply to values read from XML.
							_language = ReadXmlElementString(subreader, string.Empty);
							readedElements |= 8;
						}
						else if (((readedElements & 16) == 0) && string.Equals(subreader.Name, "copyright", StringComparison.Ordinal))
						{
							_copyright = ReadXmlElementString(subreader, string.Empty);
							readedElements |= 16;
						}
						else if (((readedElements & 32) == 0) && string.Equals(subreader.Name, "managingEditor", StringComparison.Ordinal))
						{
							_managingEditor = ReadXmlElementString(subreader, string.Empty);
							readedElements |= 32;
						}
						else if (((readedElements & 64) == 0) && string.Equals(subreader.Name, "webMaster", StringComparison.Ordinal))
						{
							_webMaster = ReadXmlElementString(subreader, string.Empty);
							readedElements |= 64;
						}
						else if (((readedElements & 128) == 0) && string.Equals(subreader.Name, "pubDate", StringComparison.Ordinal))
						{
							// The raw text goes to _pubDateString through the out parameter, and
							// the parsed value, or null, goes to _pubDate;
							// BXSyndicationDateTimeFormat.All is passed as the allowed formats.
							_pubDate = ReadXmlElementDateTime(subreader, BXSyndicationDateTimeFormat.All, out _pubDateString, null);
							readedElements |= 128;
						}
						else if (((readedElements & 256) == 0) && string.Equals(subreader.Name, "lastBuildDate", StringComparison.Ordinal))
						{
							_lastBuildDate = ReadXmlElementDateTime(subreader, BXSyndicationDateTimeFormat.All, out _lastBuildDateString, null);
							readedElements |= 256;
						}
						else if (((readedElements & 512) == 0) && string.Equals(subreader.Name, "generator", StringComparison.Ordinal))
						{
							_generator = ReadXmlElementString(subreader, string.Empty);
							readedElements |= 512;
						}
						else if (((readedElements & 1024) == 0) && string.Equals(subreader.Name, "docs", StringComparison.Ordinal))
						{
							_docs = ReadXmlElementString(subreader, string.Empty);
							readedElements |= 1024;
						}
						else if (((readedElements & 2048) == 0) && string.Equals(subreader.Name, "cloud", StringComparison.Ordinal))
						{
							// Child objects come from DefaultFactory rather than from the producer
							// used by Categories and Items, and each reads its own element.
							_cloud = (BXRss20ChannelCloud)DefaultFactory.CreateInstance(BXRss20ChannelCloud.Rss20ElementUniversalName);
							_cloud.ReadFromXml(subreader);
							readedElements |= 2048;
						}
						else if (((readedElements & 4096) == 0) && string.Equals(subreader.Name, "ttl", StringComparison.Ordinal))
						{
							// This goes through the Ttl setter, so the -1 fallback becomes null
							// and a negative value in the feed is dropped as well.
							Ttl = ReadXmlElementInt32(subreader, -1);
							readedElements |= 4096;
						}
						else if (((readedElements & 8192) == 0) && string.Equals(subreader.Name, "image", StringComparison.Ordinal))
						{
							_image = (BXRss20ChannelImage)DefaultFactory.CreateInstance(BXRss20ChannelImage.Rss20ElementUniversalName);
							_image.ReadFromXml(subreader);
							readedElements |= 8192;
						}
						else if (((readedElements & 16384) == 0) && string.Equals(subreader.Name, "rating", StringComparison.Ordinal))
						{
							_rating = ReadXmlElementString(subreader, string.Empty);
							readedElements |= 16384;
						}
						else if (((readedElements & 32768) == 0) && string.Equals(subreader.Name, "textInput", StringComparison.Ordinal))
						{
							_textInput = (BXRss20ChannelTextInput)DefaultFactory.CreateInstance(BXRss20ChannelTextInput.Rss20ElementUniversalName);
							_textInput.ReadFromXml(subreader);
							readedElements |= 32768;
						}
						else if (((readedElements & 65536) == 0) && string.Equals(subreader.Name, "skipHours", StringComparison.Ordinal))
						{
							_skipHours = (BXRss20ChannelSkipHours)DefaultFactory.CreateInstance(BXRss20ChannelSkipHours.Rss20ElementUniversalName);
							_skipHours.ReadFromXml(subreader);
							readedElements |= 65536;
						}
						else if (((readedElements & 131072) == 0) && string.Equals(subreader.Name, "skipDays", StringComparison.Ordinal))
						{
							_skipDays = (BXRss20ChannelSkipDays)DefaultFactory.CreateInstance(BXRss20ChannelSkipDays.Rss20ElementUniversalName);
							_skipDays.ReadFromXml(subreader);
							readedElements |= 131072;
						}
						else
						{
							// Unknown elements and repeats of single-valued elements are kept as
							// element extensions, so SaveToXml writes them back after the standard
							// children.
							ReadElementExtension(subreader);
						}
					}

				} while (subreader.Read());
			}

			// True means a channel element was found and read.
			return true;
		}
	}

	/// <summary>
	/// Представляет коллекцию каналов RSS 2.0 (rss/channel).
	/// </summary>
	public class BXRss20ChannelCollection : System.Collections.ObjectModel.Collection<BXRss20Channel>
	{
		#region Open methods

		/// <summary>
		/// The new channel gets no factory and no ParentFeed, so on its own it saves as a root
		/// channel with the RSS start and end around it.
		/// </summary>
		public BXRss20Channel Create()
		{
			BXRss20Channel result = new BXRss20Channel();
			this.Add(result);
			return result;
		}

		#endregion
	}
}
