using System;
using System.Xml;
using System.Xml.Schema;


namespace Nordenex.Services.Syndication
{
    /// <summary>
    /// ISO-639 language codes are made up of lowercase language 
    /// codes or combinations of language codes and country codes 
    /// delimited by hyphens: lower case letters as part of a language 
    /// code refer to a language, while upper case letters refer to 
    /// a country e.g. "en" (English), "en-US" (United States).
    /// </summary>
    public class BXDublinCoreLanguage : BXDublinCoreElement
    {
        public BXDublinCoreLanguage()
        { }

        /// <summary>
        /// Инициализирует новый экземпляр класса.
        /// </summary>
        /// <param name="producer">Объект, который создал данный экземпляр.</param>
        public BXDublinCoreLanguage(IBXSyndicationElementFactory producer)
            : base(producer)
        { }

        private static readonly BXXmlUniversalName universalName
            = new BXXmlUniversalName("language", XmlNameSpace.Uri);

        public static BXXmlUniversalName DcElementUniversalName
        {
            get { return universalName; }
        }

        public override BXXmlUniversalName XmlUniversalName
        {
            get { return universalName; }
            // The element name is fixed to the Dublin Core "language" element; setting it is not
            // supported.
            set { throw new NotSupportedException(); }
        }

        public static BXDublinCoreLanguage Create(IBXSyndicationElementFactory factory)
        {
            // The cast assumes the factory maps this universal name to BXDublinCoreLanguage; any
            // other type throws InvalidCastException.
            return (BXDublinCoreLanguage)(
                (factory ?? BXRss20ElementFactory.Current).CreateInstance(
                    DcElementUniversalName));
        }

        public static BXDublinCoreLanguage Create()
        {
            return Create(null);
        }

        private string value = string.Empty;

        public string Value
        {
            get { return this.value; }
            // A value that fails the language check, or is null, is silently replaced by an empty
            // string rather than rejected.
            set { this.value = (!string.IsNullOrEmpty(value) && BXSyndicationXmlHelpler.CheckLanguage(value)) ? value : string.Empty; }
        }

        public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
        {
            if (writer == null)
            { throw new ArgumentNullException("writer"); }

            writer.WriteStartElement(this.XmlUniversalName.XmlLocalName, this.XmlUniversalName.XmlNameSpace);

            // The raw field is written, so an empty value produces an empty element.
            writer.WriteValue(this.value);

            writer.WriteEndElement();
        }

        public override bool ReadFromXml(XmlReader reader)
        {
            if (reader == null) { throw new ArgumentNullException("reader"); }

            // Returns false without consuming anything when the reader is not on this element,
            // letting the caller try another element type.
            if ((reader.MoveToContent() != XmlNodeType.Element)
                || (!BXXmlUniversalName.IsBelongsTo(this.XmlUniversalName, reader)))
            {
                return false;
            }

            this.ElementExtensions.Clear();
            this.AttributeExtensions.Clear();
            // Text read from XML is assigned to the field directly and skips the language check
            // done by the Value setter.
            this.value = this.ReadXmlElementString(reader, string.Empty);

            return true;
        }
    }
}
