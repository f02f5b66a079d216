/*
 * Models the Atom 1.0 published element as a nullable date. Saving writes nothing while the date
 * is unset, and otherwise writes it converted to UTC. Reading accepts only an element matching
 * this element's universal name, clears both extension collections, parses the text as RFC 3339
 * and keeps the raw text in ValueString. Create goes through the given factory, or the current
 * Atom factory when null is passed, and casts the instance it returns.
 */
using System;
using System.Xml;
using System.Globalization;

namespace Nordenex.Services.Syndication
{
	public class BXAtom10Published
		: BXAtom10Element
	{
		private static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName("published", BXAtom10Element.XmlNameSpace.Uri);

		private DateTime? value = null;
		private string valueString = string.Empty;

		public BXAtom10Published()
		{ }

		public BXAtom10Published(IBXSyndicationElementFactory producer)
			: base(producer)
		{ }

		public static BXXmlUniversalName Atom10ElementUniversalName { get { return _universalName; } }
		/// <summary>
		/// The name is fixed for the class; assigning one throws NotSupportedException.
		/// </summary>
		public override BXXmlUniversalName XmlUniversalName { get { return _universalName; } set { throw new NotSupportedException(); } }

		public static BXAtom10Published Create(IBXSyndicationElementFactory factory)
		{
			return (BXAtom10Published)((factory ?? BXAtom10ElementFactory.Current).CreateInstance(Atom10ElementUniversalName));
		}

		public static BXAtom10Published Create()
		{
			return Create(null);
		}

		public DateTime? Value { get { return this.value; } set { this.value = value; } }
		public string ValueString { get { return this.valueString; } }

		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");
			if (!this.value.HasValue)
				return;

			writer.WriteStartElement(XmlUniversalName.XmlLocalName, XmlUniversalName.XmlNameSpace);
			// Written in UTC with the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss, with a "Z" zone
			// suffix.
			writer.WriteValue(this.value.Value.ToUniversalTime().ToString("s", CultureInfo.InvariantCulture.DateTimeFormat) + "Z");
			writer.WriteEndElement();
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");
			// A non-element or foreign element returns false, leaving Value and ValueString
			// unchanged.
			if ((reader.MoveToContent() != XmlNodeType.Element) || (!BXXmlUniversalName.IsBelongsTo(XmlUniversalName, reader)))
			    return false;

            ElementExtensions.Clear();
            AttributeExtensions.Clear();

            this.value = base.ReadXmlElementDateTime(reader, BXSyndicationDateTimeFormat.Rfc3339, out this.valueString, null);

			return true;
		}
	}
}
