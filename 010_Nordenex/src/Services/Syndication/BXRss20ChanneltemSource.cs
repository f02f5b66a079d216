/*
 * Represents the RSS 2.0 source element of a channel item: a required url attribute and an
 * optional text name. Url and Name are never null, because both setters turn null into empty.
 * SaveToXml writes the element only when a url is present. ReadFromXml fills both values from a
 * reader positioned on a matching element, clearing the extensions first.
 */
using System;
using System.Xml;

namespace Nordenex.Services.Syndication
{
    public class BXRss20ChanneltemSource : BXRss20Element
    {
        /// <summary>
        /// One shared name serves every instance; the XmlUniversalName setter throws, so the
        /// element name cannot change.
        /// </summary>
        private static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName("source");

        private string _url = string.Empty;
        private string _name = string.Empty;

        public BXRss20ChanneltemSource() 
            : base()
        {
        }
        public BXRss20ChanneltemSource(IBXSyndicationElementFactory producer)
            : base(producer)
        {
        }
        /// <summary>
        /// These constructors have no explicit base call, so the base parameterless constructor
        /// runs implicitly.
        /// </summary>
        public BXRss20ChanneltemSource(string url, string name)
        {
            this.Url = url;
            this.Name = name;
        }
        /// <summary>
        /// The result of ReadFromXml is ignored, so a reader that is not on a source element leaves
        /// Url and Name empty.
        /// </summary>
        public BXRss20ChanneltemSource(XmlReader reader)
        {
            this.ReadFromXml(reader);
        }

        public static BXXmlUniversalName Rss20ElementUniversalName
        {
            get { return _universalName; }
        }

        public override BXXmlUniversalName XmlUniversalName
        {
            get { return _universalName; }
            set { throw new NotSupportedException(); }
        }

        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value ?? string.Empty;
            }
        }
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value ?? string.Empty;
            }
        }

        /// <summary>Сохранить элемент в виде <c>rss20:source</c>.</summary>
        /// <param name="writer">Получатель данных XML.</param>
        /// <param name="options">Параметры сохранения XML-данных.</param>
        /// <exception cref="T:System.ArgumentNullException">Аргумент <c>writer</c> не задан или равен <see langword="null"/>.</exception>
        public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // With no url, nothing is written at all, not even an empty element.
            if (_url.Length == 0) // Обязательное поле.
            {
                return;
            }

            writer.WriteStartElement(Rss20ElementUniversalName.XmlLocalName);
            writer.WriteAttributeString("url", _url);
            // An empty name adds no text, so WriteEndElement closes the element in its short empty
            // form.
            if (_name.Length > 0)
            {
                writer.WriteValue(_name);
            }
            writer.WriteEndElement();
        }

        /// <summary>Прочитать XML-данные элемента.</summary>
        /// <param name="reader"></param>
        /// <exception cref="T:System.ArgumentNullException">Аргумент <c>reader</c> не задан или равен <see langword="null"/>.</exception>
        /// <exception cref="T:System.Xml.XmlException">XML-данные имеют неправильный формат.</exception>
        public override bool ReadFromXml(XmlReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // MoveToContent skips whitespace, comments and declarations. Anything other than an
            // element with the source name returns false and leaves the current values and
            // extensions untouched.
            if (reader.MoveToContent() != XmlNodeType.Element || !BXXmlUniversalName.IsBelongsTo(Rss20ElementUniversalName, reader))
            {
                return false;
            }

            // Extensions are cleared before reading, so data from an earlier read does not mix
            // with the new element's data.
            ElementExtensions.Clear(); AttributeExtensions.Clear();
            this.Url = ReadXmlAttributeString(reader, "url", string.Empty);
            this.Name = ReadXmlElementString(reader, string.Empty);
            return true;
        }
    }
}
