using System;
using System.Xml;

using Nordenex.Services.Syndication;

namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// Тип отношения.
	/// </summary>
	public enum BXAtom10LinkRelationType
	{
		/// <summary>
		/// alternate.
		/// </summary>
		Alternate,
		/// <summary>
		/// enclosure.
		/// </summary>
		Enclosure,
		/// <summary>
		/// related.
		/// </summary>
		Related,
		/// <summary>
		/// self.
		/// </summary>
		Self,
		/// <summary>
		/// via.
		/// </summary>
		Via
	}

	/// <summary>
	/// Элемент, описывающий ссылку.
	/// </summary>
	public class BXAtom10Link : BXAtom10Element
	{
		private static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName("link", BXAtom10Element.XmlNameSpace.Uri);
		private string href = string.Empty;
		private BXAtom10LinkRelationType rel;
		private string type = string.Empty;
		private string hreflang = string.Empty;
		private string title = string.Empty;
		private int length;

		public BXAtom10Link()
			: base()
		{
		}

		public BXAtom10Link(IBXSyndicationElementFactory producer)
			: base(producer)
		{
		}

		/// <summary>
		/// Универсальное имя элемента.
		/// </summary>
		public static BXXmlUniversalName Atom10ElementUniversalName
		{
			get
			{
				return BXAtom10Link._universalName;
			}
		}

		///<summary>
		/// Имя так данного элемента XML-документа.
		/// </summary>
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

		/// <summary>
		/// Создает экземпляр BXAtom10Link.
		/// </summary>
		/// <param name="factory">Производитель элемента. Если null, используется производитель по-умолчанию.</param>
		/// <returns>Новый экземпляр.</returns>
		public static BXAtom10Link Create(IBXSyndicationElementFactory factory)
		{
			return (BXAtom10Link) (factory ?? BXAtom10ElementFactory.Current).CreateInstance(Atom10ElementUniversalName);
		}

		/// <summary>
		/// Создает экземпляр BXAtom10Link с использованием производителя элементов по-умолчанию.
		/// </summary>
		/// <returns>Новый экземпляр.</returns>
		public static BXAtom10Link Create()
		{
			return BXAtom10Link.Create(null);
		}

		/// <summary>
		/// Resolvable, выдающий URI, соответсвующую ссылке (URI). Атрибут обязателен.
		/// </summary>
		public string Href
		{
			get
			{
				return this.href;
			}
			set
			{
				if (value == null)
					value = string.Empty;

				this.href = value;
			}
		}

		/// <summary>
		/// Тип отношения, указанный в атрибуте rel. По-умолчанию alternate.
		/// </summary>
		public BXAtom10LinkRelationType Rel
		{
			get
			{
				return this.rel;
			}
			set
			{
				this.rel = value;
			}
		}

		/// <summary>
		/// Тип ссылки, описывается в атрибуте type.
		/// </summary>
		public string Type
		{
			get
			{
				return this.type;
			}
			set
			{
				if (value == null)
					value = string.Empty;

				this.type = value;
			}
		}

		/// <summary>
		/// Язык ресурса, описывается в атрибуте hreflang.
		/// </summary>
		public string Hreflang
		{
			get
			{
				return this.hreflang;
			}
			set
			{
				if (value == null)
					value = string.Empty;

				this.hreflang = value;
			}
		}

		/// <summary>
		/// Человекочитаемое имя ссылки, задается атрибутом title.
		/// </summary>
		public string Title
		{
			get
			{
				return this.title;
			}
			set
			{
				if (value == null)
					value = string.Empty;

				this.title = value;
			}
		}

		/// <summary>
		/// Размер ресурса в байтах, описывается в атрибуте length.
		/// </summary>
		public int Length
		{
			get
			{
				return this.length;
			}
			set
			{
				// Negative lengths are stored as zero.
				this.length = value < 0 ? 0 : value;
			}
		}

		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement(this.XmlUniversalName.XmlLocalName, this.XmlUniversalName.XmlNameSpace);

			{
				// href
				writer.WriteAttributeString("href", this.href);

				// rel
				if (this.rel != BXAtom10LinkRelationType.Alternate)
					writer.WriteAttributeString("rel", ((Enum) this.rel).ToString("G").ToLowerInvariant());

				// type
				if (!string.IsNullOrEmpty(this.type))
					writer.WriteAttributeString("type", this.type);

				// hreflang
				if (!string.IsNullOrEmpty(this.hreflang))
					writer.WriteAttributeString("hreflang", this.hreflang);

				// title
				if (!string.IsNullOrEmpty(this.title))
					writer.WriteAttributeString("title", this.title);

				// length
				if (this.length > 0 || this.rel == BXAtom10LinkRelationType.Enclosure)
					writer.WriteAttributeString("length", this.length.ToString());
			}

			writer.WriteEndElement();
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// Returns false without changing anything when the reader is not on an Atom link
			// element.
			if (reader.MoveToContent() != XmlNodeType.Element || !BXXmlUniversalName.IsBelongsTo(this.XmlUniversalName, reader))
				return false;

			// Extensions from any earlier read are dropped so the element reflects only this
			// document.
			this.ElementExtensions.Clear();
			this.AttributeExtensions.Clear();

			this.href = base.ReadXmlAttributeString(reader, "href", string.Empty);

			// A missing or unknown rel, including an empty one that Enum.Parse rejects, falls back
			// to Alternate.
			try
			{
				this.rel = (BXAtom10LinkRelationType) Enum.Parse(typeof(BXAtom10LinkRelationType), base.ReadXmlAttributeString(reader, "rel", string.Empty), true);
			}
			catch
			{
				this.rel = BXAtom10LinkRelationType.Alternate;
			}

			this.type = base.ReadXmlAttributeString(reader, "type", string.Empty);
			this.hreflang = base.ReadXmlAttributeString(reader, "hreflang", string.Empty);
			this.title = base.ReadXmlAttributeString(reader, "title", string.Empty);
			this.length = base.ReadXmlAttributeInt32(reader, "length", 0);
			return true;
		}
	}
}
