using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Nordenex.Currency
{
	/// <summary>
	/// <para>Объект представляет данные о валюте в одной локализации.</para>
	/// <para>Язык локализации определяется свойством <see cref="P:Nordenex.Currency.BXCurrencyLocalizationInfo.LocaleName"/>.</para>
	/// </summary>
	public class BXCurrencyLocalizationInfo : IXmlSerializable
	{
		#region Поля и конструкторы

		/// <summary>
		/// All fields start as empty strings and the setters map null to empty, so the Length
		/// checks in IsEmpty never meet null.
		/// </summary>
		String localeName = String.Empty;
		String name = String.Empty;
		String symbol = String.Empty;
		String format = String.Empty;

		/// <summary>
		/// Производит первоначальную инициализацию объекта.
		/// </summary>
		public BXCurrencyLocalizationInfo() { }

		/// <summary>
		/// Производит первоначальную инициализацию объекта.
		/// </summary>
		/// <param name="localeName">Устанавливает идентификатор локализации.</param>
		public BXCurrencyLocalizationInfo(String localeName)
		{
			this.localeName = localeName;
		}

		/// <summary>
		/// Производит первоначальную инициализацию объекта.
		/// </summary>
		/// <param name="localeName">Устанавливает идентификатор локализации.</param>
		/// <param name="name">Устанавливает название валюты для выбранной локализации.</param>
		/// <param name="format">Устанавливает форматную строку форматирования вывода денежного значения в валюте для выбранной локализации.</param>
		/// <param name="symbol">Устанавливает символьное представление валюты для выбранной локализации.</param>
		public BXCurrencyLocalizationInfo(String localeName, String name, String format, String symbol)
		{
			LocaleName = localeName;
			Name = name;
			Format = format;
			Symbol = symbol;
		}

		/// <summary>
		/// A null reader leaves every field empty instead of throwing, unlike calling ReadXml
		/// directly.
		/// </summary>
		public BXCurrencyLocalizationInfo(XmlReader reader)
		{
			if (reader != null)
				ReadXml(reader);
		}

		#endregion

		#region Свойства

		/// <summary>Возвращает идентификатор локализации.</summary>
		public String LocaleName
		{
			get { return localeName; }
			// Null is stored as an empty string, so LocaleName never returns null; the setter is
			// internal, so only this assembly can change the locale after construction.
			internal set { localeName = value ?? String.Empty; }
		}

		/// <summary>Возвращает или устанавливает имя валюты.</summary>
		/// <remarks>Если имя не должно содержать данные, то значение необходимо установить в String.Empty.</remarks>
		public String Name
		{
			get { return name; }
			set { name = value ?? String.Empty; }
		}

		/// <summary>Возвращает или устанавливает знак валюты.</summary>
		/// <remarks>Если знак валюты не должен содержать данные, то значение необходимо установить в String.Empty.</remarks>
		public String Symbol
		{
			get { return symbol; }
			set { symbol = value ?? String.Empty; }
		}

		/// <summary>Возвращает или устанавливает строку форматирования суммы в валюте в соответствие с локалью.</summary>
		/// <remarks>Если строка форматирования не должна содержать данные, то значение необходимо установить в String.Empty.</remarks>
		public String Format
		{
			get { return format; }
			set { format = value ?? String.Empty; }
		}
		#endregion

		#region Реализация методов

		/// <summary>Метод проверяет есть ли реквизиты в данном объекте или нет.</summary>
		/// <returns>Возвращает true если отсутствуют значения у реквизитов <see cref="P:Nordenex.Currency.BXCurrencyLocalizationInfo.Format"/>, <see cref="P:Nordenex.Currency.BXCurrencyLocalizationInfo.Name"/>, <see cref="P:Nordenex.Currency.BXCurrencyLocalizationInfo.Symbol"/>. В противном случае возвращается false.</returns>
		public bool IsEmpty()
		{
			// An object with only a locale name and no name, symbol or format counts as empty; the
			// locale itself is not checked.
			return name.Length == 0 && symbol.Length == 0 && format.Length == 0;
		}

		public XmlSchema GetSchema() { return null; }

		public void ReadXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// Reading stops without changing any field when the reader is not positioned where a
			// localization element is expected.
			if (reader.NodeType != XmlNodeType.Element || !String.Equals("localization", reader.Name, StringComparison.Ordinal))
				return;

			localeName = String.Empty;
			symbol = String.Empty;

			// Each attribute is optional; after reading one, the reader goes back to the element
			// so the next attribute lookup and the descent into format start from the element.
			if (reader.MoveToAttribute("localeName"))
			{
				localeName = reader.Value;
				reader.MoveToElement();
			}

			if (reader.MoveToAttribute("name"))
			{
				name = reader.Value;
				reader.MoveToElement();
			}

			if (reader.MoveToAttribute("symbol"))
			{
				symbol = reader.Value;
				reader.MoveToElement();
			}

			if (reader.ReadToDescendant("format"))
			{
				format = reader.ReadString();
				if (!String.IsNullOrEmpty(format))
					format = format.Replace(@"\u00A4", "¤");
				// Moves the reader past the format element's content so the caller continues after
				// it.
				reader.Read();
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement("localization");
			writer.WriteAttributeString("localeName", localeName);
			writer.WriteAttributeString("name", name);
			writer.WriteAttributeString("symbol", symbol);
			writer.WriteStartElement("format");
			// The format goes out as CDATA so characters such as the currency sign or angle
			// brackets are kept as written.
			writer.WriteCData(format);
			writer.WriteEndElement();
			writer.WriteEndElement();
		}
		#endregion
	}
}
