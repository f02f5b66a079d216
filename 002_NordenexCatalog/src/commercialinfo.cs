/*
 * Keeps the state of a CommerceML import between steps and stores it as XML. BXCmlImportContext
 * holds block ids, file and encoding names, the commercial info, classifier, catalog and
 * offer-pack parts, progress, and a list of price-type mappings. Its WriteXml writes each part as
 * a child of cmlImportContext in a fixed order. Its ReadXml walks the children and hands each one,
 * by exact element name, to that part's own ReadXml, so child order does not matter on reading.
 * Each ReadXml first resets the attribute-backed fields it reads, and returns without reading when
 * the reader is not on its expected element. Parts are created lazily on first access, so writing
 * always emits every part.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Nordenex.Services.Xml;

namespace Nordenex.Catalog
{
	/// <summary>
	/// Holds the date, time and number formats declared by a CommerceML document, plus its schema
	/// version; the import context keeps one and serializes it as the cmlCommercialInfo element.
	/// </summary>
	public class BXCmlCommercialInfo : IXmlSerializable
	{
		#region Constants
		/// <summary>
		/// Equals the default DateFormat, DateTimeSeparator and TimeFormat joined: "yyyy-MM-dd" + "
		/// " + "HH:mm:ss" gives this same string, which is what GetDateTimeFormat returns on a
		/// fresh instance.
		/// </summary>
		public static string DefaultDateTimeFormat
		{
			get
			{
				return "yyyy-MM-dd HH:mm:ss";
			}
		}
		#endregion

		#region Fields
		private string schemaVersion = string.Empty;
		/// <summary>
		/// These defaults match the fallbacks used by the setters and the Parse methods, but
		/// ReadXml assigns the fields directly, so after reading they may be empty.
		/// </summary>
		private string dateFormat = "yyyy-MM-dd";
		private string timeFormat = "HH:mm:ss";
		private string dateTimeSeparator = " ";

		/// <summary>
		/// Created on first access through SumFormatInfo or QuantityFormatInfo, or replaced by
		/// ReadXml when a matching element is read.
		/// </summary>
		private BXCmlNumberFormatInfo sumFormatInfo = null;
		private BXCmlNumberFormatInfo quantityFormatInfo = null;
		#endregion

		#region Properties
		public string SchemaVersion
		{
			get { return this.schemaVersion; }
			set { this.schemaVersion = value ?? string.Empty; }
		}

		public string DateFormat
		{
			get { return this.dateFormat; }
			// A null or empty value restores the default rather than storing an empty format;
			// TimeFormat and DateTimeSeparator follow the same rule.
			set { this.dateFormat = !string.IsNullOrEmpty(value) ? value : "yyyy-MM-dd"; }
		}
		public void ParseDateFormat(string src)
		{
			string tmp;
			// Without a ДФ= part in src the default is set; with one, even an empty one, the
			// converted text is stored, e.g. "ДФ=ДД.ММ.ГГГГ" sets "dd.MM.yyyy" and "ДФ=" sets an
			// empty format.
			this.dateFormat = BXCmlCommercialInfo.TryParseDateTimeFormat(src, out tmp) ? tmp : "yyyy-MM-dd";
		}

		public string TimeFormat
		{
			get { return this.timeFormat; }
			set { this.timeFormat = !string.IsNullOrEmpty(value) ? value : "HH:mm:ss"; }
		}
		public void ParseTimeFormat(string src)
		{
			string tmp;
			// Searches src for the same ДФ= key as ParseDateFormat, so the time pattern is only
			// found after ДФ=; otherwise the time format is reset to its default.
			this.timeFormat = BXCmlCommercialInfo.TryParseDateTimeFormat(src, out tmp) ? tmp : "HH:mm:ss";
		}

		public string DateTimeSeparator
		{
			get { return this.dateTimeSeparator; }
			set { this.dateTimeSeparator = !string.IsNullOrEmpty(value) ? value : " "; }
		}
		/// <summary>
		/// Joins the three parts without checking them; if ReadXml left all three empty, the result
		/// is an empty string.
		/// </summary>
		public string GetDateTimeFormat()
		{
			return this.DateFormat + this.DateTimeSeparator + this.TimeFormat;
		}

		public BXCmlNumberFormatInfo SumFormatInfo
		{
			get
			{
				// Created once with the Sum kind and cached, so callers can change the returned
				// object in place and WriteXml always has one to write.
				return this.sumFormatInfo ?? (this.sumFormatInfo = new BXCmlNumberFormatInfo(BXCmlNumberFormatKind.Sum));
			}
		}
		public BXCmlNumberFormatInfo QuantityFormatInfo
		{
			get
			{
				return this.quantityFormatInfo ?? (this.quantityFormatInfo = new BXCmlNumberFormatInfo(BXCmlNumberFormatKind.Quantity));
			}
		}

		/// <summary>
		/// Used both when writing and when ReadXml checks where the reader stands; the import
		/// context also matches its child elements against it.
		/// </summary>
		public static string XmlTagName
		{
			get { return "cmlCommercialInfo"; }
		}
		#endregion

		#region Methods
		// IXmlSerializable implementation
		public XmlSchema GetSchema()
		{
			return null;
		}
		public void ReadXml(XmlReader xr)
		{
			if (xr == null) throw new ArgumentNullException("xr");

			// Fields are cleared before the position check, so a call on the wrong node leaves
			// empty strings rather than the previous values.
			this.schemaVersion = this.dateFormat = this.timeFormat = this.dateTimeSeparator = string.Empty;
			if (xr.NodeType != XmlNodeType.Element || !string.Equals(xr.Name, BXCmlCommercialInfo.XmlTagName, StringComparison.Ordinal)) return;
			// The subtree keeps the loop below inside this element; disposing it leaves the outer
			// reader on this element's end tag, so the caller's own loop continues after it.
			using (XmlReader sr = xr.ReadSubtree())
			{
				// MoveToContent places the new subtree reader on its root element so that its
				// attributes can be read.
				sr.MoveToContent();
				this.schemaVersion = BXXmlHelper.ReadXmlAttributeString(sr, "schemaVersion", string.Empty);
				this.dateFormat = BXXmlHelper.ReadXmlAttributeString(sr, "dateFormat", string.Empty);
				this.timeFormat = BXXmlHelper.ReadXmlAttributeString(sr, "timeFormat", string.Empty);
				this.dateTimeSeparator = BXXmlHelper.ReadXmlAttributeString(sr, "dateTimeSeparator", string.Empty);

				// Scans every node of the subtree, so number-format elements are found at any
				// depth, while elements with other names are passed over.
				while (sr.Read())
				{
					if (sr.NodeType == XmlNodeType.Element && string.Equals(sr.Name, BXCmlNumberFormatInfo.XmlTagName, StringComparison.Ordinal))
					{
						BXCmlNumberFormatInfo nfi = new BXCmlNumberFormatInfo();
						nfi.ReadXml(sr);

						// Only the Sum and Quantity kinds are kept. A later element of the same
						// kind replaces an earlier one, and a kind that does not appear keeps
						// whatever object this instance already held.
						if (nfi.Kind == BXCmlNumberFormatKind.Sum) this.sumFormatInfo = nfi;
						else if(nfi.Kind == BXCmlNumberFormatKind.Quantity) this.quantityFormatInfo = nfi;
					}
				}
			}
		}
		/// <summary>
		/// The number-format getters create default objects if none were read, so both child
		/// elements are always written, Sum before Quantity.
		/// </summary>
		public void WriteXml(XmlWriter xw)
		{
			if (xw == null) throw new ArgumentNullException("xw");

			xw.WriteStartElement(BXCmlCommercialInfo.XmlTagName);

			// Attributes come from the fields, not the properties, so an empty format read earlier
			// is written back empty.
			xw.WriteAttributeString("schemaVersion", this.schemaVersion);
			xw.WriteAttributeString("dateFormat", this.dateFormat);
			xw.WriteAttributeString("timeFormat", this.timeFormat);
			xw.WriteAttributeString("dateTimeSeparator", this.dateTimeSeparator);

			this.SumFormatInfo.WriteXml(xw);
			this.QuantityFormatInfo.WriteXml(xw);

			xw.WriteEndElement();
		}

		/// <summary>
		/// Попытка преобразовать пользовательский формат даты и времени в .НЕТовский.
		/// Используется для парсинга значения атрибута ДатаФормат и ВремяФормат тэга КоммерческаяИнформация.
		/// При успешном преобразовании в выходном параметре dst помещается сгенерированное значение общей строки формата даты/времени.
		/// Возвращает True при успешном преобразовании.
		/// </summary>
		public static bool TryParseDateTimeFormat(string src, out string dst)
		{
			// dst is set before any early return, so callers always receive a non-null string.
			dst = string.Empty;
			if (string.IsNullOrEmpty(src)) return false;

			// Finds the first ДФ key anywhere in src, case-insensitively and with optional spaces
			// around '=', and captures everything up to the next ';' or the end, trailing spaces
			// included: "ДФ=ДД.ММ.ГГГГ; other" captures "ДД.ММ.ГГГГ".
			Match m = BXCmlCommercialInfo.dateTimeFormatRx.Match(src);
			if (!m.Success) return false;

			// An empty capture still counts as success, so the method then returns true with an
			// empty dst.
			dst = m.Groups["fmt"].Value;

			// ДФ=ДД.ММ.ГГГГ (это часть формата в том случае, если это публикации инфоблочных элементов)
			if (dst.Length > 0)
			{
				// голый .NET не понимает формат: ДФ=ДД.ММ.ГГГГ
				StringBuilder builder = new StringBuilder();
				// Maps letters one by one: Г/г to y, uppercase М to M for month, lowercase м to m
				// for minute, Д/д to d, Ч/ч to H, and only lowercase с to s. Any other character,
				// separators and Latin letters included, is copied unchanged, so "ДД.ММ.ГГГГ"
				// becomes "dd.MM.yyyy".
				foreach (char c in dst)
				{
					if ((0x0413 == c) || (0x0433 == c)) builder.Append('y');						// "Г"
					else if (0x041C == c) builder.Append('M');										// "M"
					else if ((0x0414 == c) || (0x0434 == c)) builder.Append('d');					// "Д"
					else if ((0x0427 == c) || (0x0447 == c)) builder.Append('H');					// "Ч"
					else if (0x043C == c) builder.Append('m');										// "м"
					else if (0x0441 == c) builder.Append('s');										// "c"
					else builder.Append(c);
				}

				dst = builder.ToString();
			}

			return true;
		}
		#endregion

		#region Static members
		/// <summary>
		/// Built once and shared by all calls; CultureInvariant keeps the case-insensitive match of
		/// ДФ independent of the current culture.
		/// </summary>
		private static Regex dateTimeFormatRx = new Regex(@"ДФ\s*=\s*(?<fmt>[^\;]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		#endregion
	}

	/// <summary>
	/// Keeps a classifier's id and name as two plain attributes of the cmlClassifier element.
	/// </summary>
	public class BXCmlClassifier : IXmlSerializable
	{
		#region Fields
		private string id = string.Empty;
		private string name = string.Empty;
		#endregion

		#region Properties
		public string Id
		{
			get { return this.id; }
			set { this.id = value ?? string.Empty; }
		}
		public string Name
		{
			get { return this.name; }
			set { this.name = value ?? string.Empty; }
		}

		public static string XmlTagName
		{
			get { return "cmlClassifier"; }
		}
		#endregion

		#region IXmlSerializable implementation
		public XmlSchema GetSchema()
		{
			return null;
		}
		public void ReadXml(XmlReader xr)
		{
			if (xr == null) throw new ArgumentNullException("xr");

			this.id = this.name = string.Empty;
			// Unlike BXCmlCommercialInfo, no subtree is opened here: only the attributes of the
			// current element are read.
			if (xr.NodeType != XmlNodeType.Element || !string.Equals(xr.Name, BXCmlClassifier.XmlTagName, StringComparison.Ordinal)) return;

			this.id = BXXmlHelper.ReadXmlAttributeString(xr, "id", string.Empty);
			this.name = BXXmlHelper.ReadXmlAttributeString(xr, "name", string.Empty);
		}
		public void WriteXml(XmlWriter xw)
		{
			if (xw == null) throw new ArgumentNullException("xw");

			xw.WriteStartElement(BXCmlClassifier.XmlTagName);

			xw.WriteAttributeString("id", this.id);
			xw.WriteAttributeString("name", this.name);

			xw.WriteEndElement();
		}
		#endregion
	}

	/// <summary>
	/// Records whether a catalog transfer carries only changes; BXCmlImportContext.IsDifferential
	/// reads this flag when the content type is Catalog.
	/// </summary>
	public class BXCmlCatalog : IXmlSerializable
	{
		#region Fields
		private bool differential = false;
		#endregion

		#region Properties
		public bool Differential
		{
			get { return this.differential; }
			set { this.differential = value; }
		}

		public static string XmlTagName
		{
			get { return "cmlCatalog"; }
		}
		#endregion

		#region IXmlSerializable implementation
		public XmlSchema GetSchema()
		{
			return null;
		}
		public void ReadXml(XmlReader xr)
		{
			if (xr == null) throw new ArgumentNullException("xr");

			this.differential = false;
			if (xr.NodeType != XmlNodeType.Element || !string.Equals(xr.Name, BXCmlCatalog.XmlTagName, StringComparison.Ordinal)) return;

			this.differential = BXXmlHelper.ReadXmlAttributeBoolean(xr, "differential", false);
		}
		public void WriteXml(XmlWriter xw)
		{
			if (xw == null) throw new ArgumentNullException("xw");

			xw.WriteStartElement(BXCmlCatalog.XmlTagName);

			// bool.ToString writes "True" or "False"; reading it back depends on
			// BXXmlHelper.ReadXmlAttributeBoolean parsing that form.
			xw.WriteAttributeString("differential", this.differential.ToString());

			xw.WriteEndElement();
		}
		#endregion
	}

	/// <summary>
	/// Keeps the identifiers, name and differential flag of an offer pack; the context stores it,
	/// but IsDifferential looks only at BXCmlCatalog.
	/// </summary>
	public class BXCmlOfferPack : IXmlSerializable
	{
		#region Fields
		private string catalogGuid = string.Empty;
		private string guid = string.Empty;
		private bool differential = false;
		private string name = string.Empty;
		#endregion

		#region Properties
		public string CatalogGuid
		{
			get { return this.catalogGuid; }
			set { this.catalogGuid = value ?? string.Empty; }
		}
		public string Guid
		{
			get { return this.guid; }
			set { this.guid = value ?? string.Empty; }
		}
		public bool Differential
		{
			get { return this.differential; }
			set { this.differential = value; }
		}
		public string Name
		{
			get { return this.name; }
			set { this.name = value ?? string.Empty; }
		}

		public static string XmlTagName
		{
			get { return "cmlOfferPack"; }
		}
		#endregion

		#region IXmlSerializable implementation
		public XmlSchema GetSchema()
		{
			return null;
		}
		public void ReadXml(XmlReader xr)
		{
			if (xr == null) throw new ArgumentNullException("xr");

			// All fields are cleared first, so a call on another element leaves an empty pack.
			this.catalogGuid = this.guid = this.name = string.Empty;
			this.differential = false;

			if (xr.NodeType != XmlNodeType.Element || !string.Equals(xr.Name, BXCmlOfferPack.XmlTagName, StringComparison.Ordinal)) return;

			this.catalogGuid = BXXmlHelper.ReadXmlAttributeString(xr, "catalogGuid", string.Empty);
			this.guid = BXXmlHelper.ReadXmlAttributeString(xr, "guid", string.Empty);
			this.differential = BXXmlHelper.ReadXmlAttributeBoolean(xr, "differential", false);
			this.name = BXXmlHelper.ReadXmlAttributeString(xr, "name", string.Empty);
		}
		public void WriteXml(XmlWriter xw)
		{
			if (xw == null) throw new ArgumentNullException("xw");

			xw.WriteStartElement(BXCmlOfferPack.XmlTagName);

			xw.WriteAttributeString("catalogGuid", this.catalogGuid);
			xw.WriteAttributeString("guid", this.guid);
			xw.WriteAttributeString("differential", this.differential.ToString());
			xw.WriteAttributeString("name", this.name.ToString());

			xw.WriteEndElement();
		}
		#endregion
	}

	/// <summary>
	/// Links a price-type guid to a catalog price type and records whether VAT is included. Only
	/// the price type's Id goes into XML, and the object is looked up again by that Id on reading.
	/// </summary>
	public class BXCmlPriceTypeInfo : IXmlSerializable
	{
		#region Fields
		public BXCatalogPriceType priceType = null;
		private string guid = string.Empty;
		private bool vatInPrice = false;
		#endregion
	
		#region Constructors
		public BXCmlPriceTypeInfo()
		{
		}
		/// <summary>
		/// Assigns through the properties, so a null guid is stored as an empty string.
		/// </summary>
		public BXCmlPriceTypeInfo(BXCatalogPriceType priceType, string guid, bool vatInPrice)
		{
			this.PriceType = priceType;
			this.Guid = guid;
			this.VATInPrice = vatInPrice;
		}
		#endregion
	
		#region Properties
		public BXCatalogPriceType PriceType
		{
			get { return this.priceType; }
			set { this.priceType = value; }
		}
		public string Guid
		{
			get { return this.guid; }
			set { this.guid = value ?? string.Empty; }
		}
		public bool VATInPrice
		{
			get { return this.vatInPrice; }
			set { this.vatInPrice = value; }
		}
		#endregion

		#region IXmlSerializable implementation
		public XmlSchema GetSchema()
		{
			return null;
		}
		public void ReadXml(XmlReader xr)
		{
			if (xr == null) throw new ArgumentNullException("xr");

			this.priceType = null;
			this.guid = string.Empty;
			this.vatInPrice = false;

			// The tag name is a literal here; WriteXml and BXCmlImportContext use the same
			// literal, so all three must change together.
			if (xr.NodeType != XmlNodeType.Element || !string.Equals(xr.Name, "cmlPriceTypeInfo", StringComparison.Ordinal)) return;

			int priceTypeId = BXXmlHelper.ReadXmlAttributeInt32(xr, "priceTypeId", 0);
			// An id of zero or less, including a missing attribute, leaves PriceType null;
			// WriteXml writes "0" for a null type, so a null type stays null after a round trip.
			if (priceTypeId > 0) this.priceType = BXCatalogPriceType.GetById(priceTypeId);
			this.guid = BXXmlHelper.ReadXmlAttributeString(xr, "guid", string.Empty);
			this.vatInPrice = BXXmlHelper.ReadXmlAttributeBoolean(xr, "vatInPrice", false);
		}
		public void WriteXml(XmlWriter xw)
		{
			if (xw == null) throw new ArgumentNullException("xw");

			xw.WriteStartElement("cmlPriceTypeInfo");

			xw.WriteAttributeString("priceTypeId", (this.priceType != null) ? this.priceType.Id.ToString() : "0");
			xw.WriteAttributeString("guid", this.guid);
			xw.WriteAttributeString("vatInPrice", this.vatInPrice.ToString());

			xw.WriteEndElement();
		}
		#endregion
	}

	/// <summary>
	/// <para>Контекст обработки данных CommerceML.</para>
	/// <para>Аггрегирует:</para>
	/// <list type="bullet">
	/// <item><description>значение CommercialInformation;</description></item>
	/// <item><description>значение Classifier;</description></item>
	/// <item><description>значение последнего атрибута Differential тэга Catalog;</description></item>
	/// <item><description>значение последнего Differential тэга OfferPack.</description></item>
	/// </list>
	/// <para>Значение атрибута Differential определяет, содержит ли транзакция полные данные или только сведения об изменениях.</para>
	/// </summary>
	public class BXCmlImportContext : IXmlSerializable
	{
		#region Fields
		/// <summary>
		/// The three block-id setters keep the values non-negative, but ReadXml assigns these
		/// fields directly.
		/// </summary>
		private int blockTypeId = 0;
		private int blockId = 0;
		private int skuBlockId = 0;
		private string langId = string.Empty;

		/// <summary>
		/// Created on first access through their properties, so they can be null only until then.
		/// </summary>
		private BXCmlCommercialInfo info = null;
		private BXCmlClassifier classifier = null;
		private BXCmlCatalog catalog = null;
		private BXCmlOfferPack offerPack = null;

		private BXCmlContentType contentType = BXCmlContentType.Unknown;
		private string fileEncodingName = string.Empty;
		private int importId = 0;

		private string currentFileName = string.Empty;
		private string workingDir = string.Empty;

		/// <summary>
		/// Stays null until PriceTypeInfos is read; GetPriceTypeIfoByGuid checks the field so that
		/// a lookup does not create the list.
		/// </summary>
		private List<BXCmlPriceTypeInfo> priceTypeInfos = null;
		#endregion

		#region Properties
		public int BlockTypeId
		{
			get { return this.blockTypeId; }
			set { this.blockTypeId = value >= 0 ? value : 0; }
		}
		public int BlockId
		{
			get { return this.blockId; }
			set { this.blockId = value >= 0 ? value : 0; }
		}
		public int SKUBlockId
		{
			get { return this.skuBlockId; }
			set { this.skuBlockId = value >= 0 ? value : 0; }
		}
		public string LanguageId
		{
			get { return this.langId; }
			set { this.langId = value ?? string.Empty; }
		}

		public BXCmlCommercialInfo Info
		{
			get { return this.info ?? (this.info = new BXCmlCommercialInfo()); }
		}
		public BXCmlClassifier Classifier
		{
			get { return this.classifier ?? (this.classifier = new BXCmlClassifier()); }
		}
		public BXCmlCatalog Catalog
		{
			get { return this.catalog ?? (this.catalog = new BXCmlCatalog()); }
		}
		public BXCmlOfferPack OfferPack
		{
			get { return this.offerPack ?? (this.offerPack = new BXCmlOfferPack()); }
		}

		public BXCmlContentType ContentType
		{
			get { return this.contentType; }
			set { this.contentType = value; }
		}
		public string FileEncodingName
		{
			get { return this.fileEncodingName; }
			set { this.fileEncodingName = value ?? string.Empty; }
		}
		/// <summary>
		/// Only a Catalog content type consults a flag; for any other type, Unknown included, the
		/// result is false, and OfferPack.Differential is not used here.
		/// </summary>
		public bool IsDifferential()
		{
			return (this.ContentType == BXCmlContentType.Catalog) ? this.Catalog.Differential : false;
		}

		public int ImportId
		{
			get { return this.importId; }
			set { this.importId = value > 0 ? value : 0; }
		}
		public string CurrentFileName
		{
			get { return this.currentFileName; }
			set { this.currentFileName = value ?? string.Empty; }
		}
		public string WorkingDir
		{
			get { return this.workingDir; }
			set { this.workingDir = value ?? string.Empty; }
		}

		public IList<BXCmlPriceTypeInfo> PriceTypeInfos
		{
			get { return this.priceTypeInfos ?? (this.priceTypeInfos = new List<BXCmlPriceTypeInfo>()); }
		}
		/// <summary>
		/// Returns the first entry whose Guid matches exactly (ordinal, case-sensitive). It returns
		/// null for a null or empty guid, for a list that was never created or is empty, or when
		/// nothing matches.
		/// </summary>
		public BXCmlPriceTypeInfo GetPriceTypeIfoByGuid(string guid)
		{
			if (string.IsNullOrEmpty(guid) || this.priceTypeInfos == null || this.priceTypeInfos.Count == 0) return null;

			return this.priceTypeInfos.Find(delegate(BXCmlPriceTypeInfo x) { return string.Equals(x.Guid, guid, StringComparison.Ordinal); });
		}
		#endregion

		private BXCmlImportProgressInfo progress = null;
		public BXCmlImportProgressInfo Progress
		{
			get { return this.progress ?? (this.progress = new BXCmlImportProgressInfo()); }
		}

		#region IXmlSerializable implementation
		public XmlSchema GetSchema()
		{
			return null;
		}
		public void ReadXml(XmlReader xr)
		{
			if (xr == null) throw new ArgumentNullException("xr");

			// Only the scalar fields are reset. Info, Classifier and the other parts reset
			// themselves when their element is met, and price entries are added to those already
			// in the list.
			this.blockTypeId = this.blockId = this.skuBlockId = this.importId = 0;
			this.langId = this.fileEncodingName = this.currentFileName = this.workingDir = string.Empty;
			this.contentType = BXCmlContentType.Unknown;

			if (xr.NodeType != XmlNodeType.Element || !string.Equals(xr.Name, "cmlImportContext", StringComparison.Ordinal)) return;
			using (XmlReader sr = xr.ReadSubtree())
			{
				sr.MoveToContent();
				this.blockTypeId = BXXmlHelper.ReadXmlAttributeInt32(sr, "blockTypeId", 0);
				this.blockId = BXXmlHelper.ReadXmlAttributeInt32(sr, "blockId", 0);
				this.skuBlockId = BXXmlHelper.ReadXmlAttributeInt32(sr, "skuBlockId", 0);
				this.langId = BXXmlHelper.ReadXmlAttributeString(sr, "langId", string.Empty);
				// The integer is cast straight to the enum, so any number is accepted; WriteXml
				// writes the numeric value with "D" to match.
				this.contentType = (BXCmlContentType)BXXmlHelper.ReadXmlAttributeInt32(sr, "contentType", 0);
				this.fileEncodingName = BXXmlHelper.ReadXmlAttributeString(sr, "fileEncodingName", string.Empty);
				this.importId = BXXmlHelper.ReadXmlAttributeInt32(sr, "importId", 0);
				this.currentFileName = BXXmlHelper.ReadXmlAttributeString(sr, "currentFileName", string.Empty);
				this.workingDir = BXXmlHelper.ReadXmlAttributeString(sr, "workingDir", string.Empty);

				// Dispatch is by exact element name, so child order does not matter and unknown
				// elements are passed over.
				while (sr.Read())
				{
					if (sr.NodeType == XmlNodeType.Element)
					{
						// BXCmlCommercialInfo.ReadXml consumes its own subtree and leaves sr on
						// its end tag, so its nested number formats are not visited here; the
						// other parts read only attributes, and the loop then reads on.
						if (string.Equals(sr.Name, BXCmlCommercialInfo.XmlTagName, StringComparison.Ordinal)) this.Info.ReadXml(sr);
						else if (string.Equals(sr.Name, BXCmlClassifier.XmlTagName, StringComparison.Ordinal)) this.Classifier.ReadXml(sr);
						else if (string.Equals(sr.Name, BXCmlCatalog.XmlTagName, StringComparison.Ordinal)) this.Catalog.ReadXml(sr);
						else if (string.Equals(sr.Name, BXCmlOfferPack.XmlTagName, StringComparison.Ordinal)) this.OfferPack.ReadXml(sr);
						else if (string.Equals(sr.Name, BXCmlImportProgressInfo.XmlTagName, StringComparison.Ordinal)) this.Progress.ReadXml(sr);
						else if (string.Equals(sr.Name, "cmlPriceTypeInfos", StringComparison.Ordinal))
						{
							// The nested subtree limits the search to this wrapper. Disposing it
							// leaves sr on the wrapper's end tag, so the outer loop does not meet
							// the cmlPriceTypeInfo children a second time.
							using (XmlReader sr2 = sr.ReadSubtree())
							{
								sr2.MoveToContent();
								// ReadToDescendant finds the first entry and ReadToNextSibling
								// finds each following one at the same level; an empty wrapper
								// adds nothing.
								if (sr2.ReadToDescendant("cmlPriceTypeInfo"))
								{
									do
									{
										BXCmlPriceTypeInfo ptInfo = new BXCmlPriceTypeInfo();
										// Each entry reads only the attributes at the current
										// position, so the sibling search can continue from there.
										ptInfo.ReadXml(sr2);

										this.PriceTypeInfos.Add(ptInfo);
									} while (sr2.ReadToNextSibling("cmlPriceTypeInfo"));
								}
							}
						}
					}
				}
			}
		}
		public void WriteXml(XmlWriter xw)
		{
			if (xw == null) throw new ArgumentNullException("xw");

			xw.WriteStartElement("cmlImportContext");

			xw.WriteAttributeString("blockTypeId", this.blockTypeId.ToString());
			xw.WriteAttributeString("blockId", this.blockId.ToString());
			xw.WriteAttributeString("skuBlockId", this.skuBlockId.ToString());
			xw.WriteAttributeString("langId", this.langId);
			xw.WriteAttributeString("contentType", this.contentType.ToString("D"));
			xw.WriteAttributeString("fileEncodingName", this.fileEncodingName);
			xw.WriteAttributeString("importId", this.importId.ToString());
			xw.WriteAttributeString("currentFileName", this.currentFileName);
			xw.WriteAttributeString("workingDir", this.workingDir);

			// The getters create empty parts when needed, so every child element is written even
			// if it was never set or read.
			this.Info.WriteXml(xw);
			this.Classifier.WriteXml(xw);
			this.Catalog.WriteXml(xw);
			this.OfferPack.WriteXml(xw);
			this.Progress.WriteXml(xw);

			// The wrapper is always written, even with no entries; ReadXml accepts an empty
			// wrapper.
			xw.WriteStartElement("cmlPriceTypeInfos");
			foreach (BXCmlPriceTypeInfo ptInfo in this.PriceTypeInfos)
			{
				ptInfo.WriteXml(xw);
			}
			xw.WriteEndElement();

			xw.WriteEndElement();
		}
		#endregion
	}

	/// <summary>
	/// Tracks how far an import has got: the file, content type, stage, processed count and whether
	/// the stage is finished; BXCmlImportContext serializes it as its Progress part.
	/// </summary>
	public class BXCmlImportProgressInfo : IXmlSerializable
	{
		#region Constructors
		public BXCmlImportProgressInfo()
		{
		}
		#endregion

		#region Fields
		private BXCmlContentType contentType = BXCmlContentType.Unknown;
		private BXCmlImportStage stage = BXCmlImportStage.Intermediate;

		private int processed = 0;
		private bool isStageCompleted = false;
		#endregion

		#region Methods
		/// <summary>
		/// Copies every field except isSuccessful, which keeps this instance's own value.
		/// </summary>
		public void Assign(BXCmlImportProgressInfo source)
		{
			if (source == null) throw new ArgumentNullException("source");

			this.fileName = source.fileName;
			this.contentType = source.contentType;
			this.stage = source.stage;
			this.status = source.status;

			this.processed = source.processed;

			this.isStageCompleted = source.isStageCompleted;
		}
		#endregion

		#region Properties
		public string FileName
		{
			get { return this.fileName; }
			set { this.fileName = value ?? string.Empty; }
		}
		private string fileName = string.Empty;

		public BXCmlContentType ContentType
		{
			get { return this.contentType; }
			set { this.contentType = value; }
		}
		public BXCmlImportStage Stage
		{
			get { return this.stage; }
			set { this.stage = value; }
		}
		public string Status
		{
			get { return this.status; }
			set { this.status = value ?? string.Empty; }
		}
		/// <summary>
		/// Cleared by ReadXml but never written, so Status does not survive serialization.
		/// </summary>
		private string status = string.Empty;
		public int Processed
		{
			get { return this.processed; }
			set { this.processed = (value > 0) ? value : 0; }
		}
		public bool IsSuccessful
		{
			get { return this.isSuccessful; }
			set { this.isSuccessful = value; }
		}
		/// <summary>
		/// Starts as true; neither ReadXml nor WriteXml touches it, so its value is not kept across
		/// a save and reload.
		/// </summary>
		private bool isSuccessful = true;
		public bool IsStageCompleted
		{
			get { return this.isStageCompleted; }
			set { this.isStageCompleted = value; }
		}

		public static string XmlTagName
		{
			get { return "cmlImportProgressInfo"; }
		}
		#endregion

		#region IXmlSerializable implementation
		public XmlSchema GetSchema()
		{
			return null;
		}
		public void ReadXml(XmlReader xr)
		{
			if (xr == null) throw new ArgumentNullException("xr");

			this.fileName = string.Empty;
			this.contentType = BXCmlContentType.Unknown;
			this.stage = BXCmlImportStage.Intermediate;
			this.status = string.Empty;
			this.processed = 0;
			this.isStageCompleted = false;

			if (xr.NodeType != XmlNodeType.Element || !string.Equals(xr.Name, BXCmlImportProgressInfo.XmlTagName, StringComparison.Ordinal)) return;

			this.fileName = BXXmlHelper.ReadXmlAttributeString(xr, "fileName", string.Empty);
			this.contentType = (BXCmlContentType)BXXmlHelper.ReadXmlAttributeInt32(xr, "contentType", 0);
			// Cast from the numeric attribute that WriteXml writes with "D"; a missing attribute
			// gives the enum value 0.
			this.stage = (BXCmlImportStage)BXXmlHelper.ReadXmlAttributeInt32(xr, "stage", 0);
			// Assigned to the field directly, so a negative value in XML is kept rather than
			// clamped to 0 as the Processed setter would.
			this.processed = BXXmlHelper.ReadXmlAttributeInt32(xr, "processed", 0);
			this.isStageCompleted = BXXmlHelper.ReadXmlAttributeBoolean(xr, "isStageCompleted", false);
		}
		public void WriteXml(XmlWriter xw)
		{
			if (xw == null) throw new ArgumentNullException("xw");

			xw.WriteStartElement(BXCmlImportProgressInfo.XmlTagName);

			xw.WriteAttributeString("fileName", this.fileName);
			xw.WriteAttributeString("contentType", this.contentType.ToString("D"));
			xw.WriteAttributeString("stage", this.stage.ToString("D"));
			xw.WriteAttributeString("processed", this.processed.ToString());
			xw.WriteAttributeString("isStageCompleted", this.isStageCompleted.ToString());

			xw.WriteEndElement();
		}
		#endregion
	}
}
