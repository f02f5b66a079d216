using System;
using System.Data.Common;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Зависимость от компонента рейтинга.
	/// </summary>
	public abstract class BXRatingComponentDependency : IXmlSerializable
	{
		/// <summary>
		/// Gets имя типа зависимости.
		/// </summary>
		public abstract string TypeName { get; }

		/// <summary>
		/// Gets полное имя типа компонента, от которого зависит текущий компонент.
		/// </summary>
		public abstract string TargetComponentTypeName { get; }

		/// <summary>
		/// Gets имя XML-тега зависимости.
		/// </summary>
		/// <returns>Имя XML-тега зависимости.</returns>
		public static string GetXmlTagName() {
			// This tag name is shared by WriteXml, ReadXml and Create. Changing it breaks reading
			// data already written.
			return "componentDependency";
		}

		/// <summary>
		/// Записать в xml-тег зависимости дополнительные xml-атрибуты.
		/// По умочанию метод не имеет никакой реализации.
		/// </summary>
		/// <param name="writer">XML-писатель.</param>
		protected virtual void WriteAdditionalXmlAttributes(XmlWriter writer) { }

		/// <summary>
		/// Записать в xml-тег зависимости дополнительные xml-элементы.
		/// По умочанию метод не имеет никакой реализации.
		/// </summary>
		/// <param name="writer">XML-писатель.</param>
		protected virtual void WriteAdditionalXmlElements(XmlWriter writer) { }

		/// <summary>
		/// Прочитать из xml-тега зависимости дополнительные xml-атрибуты.
		/// По умочанию метод не имеет никакой реализации.
		/// </summary>
		/// <param name="reader">XML-считыватель.</param>
		protected virtual void ReadAdditionalXmlAttributes(XmlReader reader) { }

		/// <summary>
		/// Прочитать из xml-тега зависимости дополнительные xml-элементы.
		/// По умочанию метод не имеет никакой реализации.
		/// </summary>
		/// <param name="reader">XML-считыватель.</param>
		protected virtual void ReadAdditionalXmlElements(XmlReader reader) { }

		/// <summary>
		/// Получить XML-схему зависимости.
		/// </summary>
		/// <returns>Null.</returns>
		public XmlSchema GetSchema() { return null; }

		/// <summary>
		/// Десериализация. Если считыватель не позиционирован на XML-теге зависимости,
		/// то чтение не выполняется.
		/// </summary>
		/// <param name="reader">XML-считыватель.</param>
		/// <exception cref="ArgumentNullException"><paramref name="reader"/> равен null.</exception>
		public void ReadXml(XmlReader reader) {
			if (reader == null)
				throw new ArgumentNullException("reader");
			// Any other node, or another tag, is ignored without an error. This check uses
			// LocalName, while Create compares the prefixed Name.
			if (reader.MoveToContent() != XmlNodeType.Element
				|| !String.Equals(reader.LocalName, GetXmlTagName(), StringComparison.Ordinal))
			{
				return;
			}

			// Attributes are read first, while the reader is still on the start tag. Reading
			// elements after that may move the reader past the attributes.
			ReadAdditionalXmlAttributes(reader);
			ReadAdditionalXmlElements(reader);
		}

		/// <summary>
		/// Запись в поток.
		/// </summary>
		/// <param name="writer">XML-писатель.</param>
		/// <exception cref="ArgumentNullException"><paramref name="writer"/> равен null.</exception>
		public void WriteXml(XmlWriter writer) {
			if (writer == null)
				throw new ArgumentNullException("writer");
			// The typeName and targetComponentTypeName attributes are written before the subclass
			// attributes. All attributes must be written before any child element, because
			// XmlWriter does not allow an attribute after content.
			writer.WriteStartElement(GetXmlTagName());
			writer.WriteAttributeString("typeName", TypeName);
			writer.WriteAttributeString("targetComponentTypeName", TargetComponentTypeName);
			WriteAdditionalXmlAttributes(writer);
			WriteAdditionalXmlElements(writer);
			writer.WriteEndElement();
		}

		/// <summary>
		/// Создать зависимость на основе текущей информации XML-считывателя.
		/// Считыватель должен быть позиционирован на XML-теге зависимости
		/// перед вызовом данного метода.
		/// </summary>
		/// <param name="reader">XML-считыватель.</param>
		/// <returns>Созданная зависимость или null, если информация считывателя
		/// не указывает на зависимость.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="reader"/> равен null.</exception>
		public static BXRatingComponentDependency Create(XmlReader reader) {
			if (reader == null)
				throw new ArgumentNullException("reader");
			BXRatingComponentDependency cd = null;
			// The dependency type is chosen from the "typeName" attribute that WriteXml writes.
			if (reader.NodeType == XmlNodeType.Element
				&& String.Equals(reader.Name, GetXmlTagName(), StringComparison.Ordinal)
				&& reader.MoveToAttribute("typeName"))
			{
				// A null result from the manager makes this method return null without reading
				// anything more.
				cd = BXRatingManager.CreateComponentDependency(reader.Value);
				if (cd != null) {
					// MoveToAttribute left the reader on the attribute. Returning to the element
					// lets ReadXml check the tag and read from the start tag.
					reader.MoveToElement();
					cd.ReadXml(reader);
				}
			}
			return cd;
		}
	}
}
