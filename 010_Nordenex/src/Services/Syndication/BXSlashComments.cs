using System;
using System.Xml;
using System.Web;
using System.Xml.Schema;

namespace Nordenex.Services.Syndication
{
    /// <summary>
    /// Number of comments on this RSS item.
    /// </summary>
    public class BXSlashComments : BXSlashElement
    {
        /// <summary>
        /// Значение свойства Value.
        /// </summary>
        private int value = 0;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public BXSlashComments() { }

        /// <summary>
        /// Конструктор.
        /// </summary>
        public BXSlashComments(IBXSyndicationElementFactory producer)
            : base(producer) { }

        /// <summary>
        /// Gets универсальное имя XML-элемента "comments".
        /// </summary>
        public static BXXmlUniversalName SlashElementUniversalName {
            get { return universalName; }
        }

        /// <summary>
        /// Gets универсальное имя XML-элемента, равное значению свойства
        /// SlashElementUniversalName. Установка значения не поддерживается.
        /// </summary>
        public override BXXmlUniversalName XmlUniversalName {
            get { return universalName; }
            // The name is fixed for this type, so assigning it always throws
            // NotSupportedException.
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Создать экземпляр класса.
        /// </summary>
        /// <param name="factory">Фабрика.</param>
        public static BXSlashComments Create(IBXSyndicationElementFactory factory) {
            // A null factory falls back to the current RSS 2.0 factory. The cast throws
            // InvalidCastException if the factory returns another type for this name.
            IBXSyndicationElementFactory f = factory != null ? factory
                : BXRss20ElementFactory.Current;
            return (BXSlashComments)f.CreateInstance(SlashElementUniversalName);
        }

        /// <summary>
        /// Создать экземпляр класса.
        /// </summary>
        public static BXSlashComments Create() {
            return Create(null);
        }

        /// <summary>
        /// Gets or sets количество комментариев (отрицательные значения заменяются нулем).
        /// </summary>
        public int Value {
            get { return value; }
            // Negative counts are clamped: -5 is stored as 0. ReadFromXml assigns the field
            // directly and does not go through this clamp.
            set { this.value = value >= 0 ? value : 0; }
        }

        /// <summary>
        /// Сохранение текущего XML-элемента в заданный XML-писатель.
        /// </summary>
        /// <param name="writer">XML-писатель, в который будет сохранён XML-элемент.</param>
        /// <param name="options">Опции сохранения.</param>
        /// <exception cref="ArgumentNullException"><paramref name="writer"/> равен null.</exception>
        public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");
            // The element is written with its namespace URI only. The writer picks or declares the
            // prefix.
            writer.WriteStartElement(XmlUniversalName.XmlLocalName, XmlUniversalName.XmlNameSpace);
            // ToString uses the current culture. For an int it gives plain digits with an optional
            // minus sign, for example "12".
            writer.WriteValue(value.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Чтение XML-элемента из заданного XML-считывателя.
        /// Данный метод очищает коллекции ElementExtensions и AttributeExtensions.
        /// </summary>
        /// <param name="reader">XML-считыватель, из которого производится чтение</param>
        /// <returns>Значение true, если XML-элемент прочитан, иначе - false.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> равен null.</exception>
        /// <exception cref="XmlException"><paramref name="reader"/> содержит некорректный XML.</exception>
        public override bool ReadFromXml(XmlReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");
            // Returning false leaves the value and extension collections as they were.
            if (reader.MoveToContent() != XmlNodeType.Element
                || !BXXmlUniversalName.IsBelongsTo(XmlUniversalName, reader))
            {
                return false;
            }

            // The extensions are cleared only after the name has matched, so a failed read changes
            // nothing.
            ElementExtensions.Clear();
            AttributeExtensions.Clear();

            // Разобрать XML
            value = ReadXmlElementInt32(reader, 0);
            return true;
        }

        /// <summary>
        /// Универсальное имя XML-тега.
        /// </summary>
        private static readonly BXXmlUniversalName universalName;

        /// <summary>
        /// Статический конструктор.
        /// </summary>
        static BXSlashComments() {
            // The static constructor runs before the first use of the type, so
            // SlashElementUniversalName and XmlUniversalName never return null.
            universalName = new BXXmlUniversalName("comments", BXSlashElement.XmlNameSpace.Uri);
        }
    }
}
