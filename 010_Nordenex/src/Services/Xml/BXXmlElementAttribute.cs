using System;

using Nordenex.Services.Syndication;

namespace Nordenex.Services.Xml
{
	/// <summary>
	/// Атрибут XML-элемента.
	/// </summary>
	public class BXXmlElementAttribute
	{
		private BXXmlUniversalName xmlUniversalName;
		private string prefix;
		private string val;

		/// <summary>
		/// Создать атрибут с заданным именем, префиксом и значением.
		/// </summary>
		/// <param name="xmlUniversalName">Локальное имя и пространство имен атрибута.</param>
		/// <param name="prefix">Префикс пространства имен; null равносилен пустой строке.</param>
		/// <param name="value">Значение атрибута; null равносилен пустой строке.</param>
		public BXXmlElementAttribute(BXXmlUniversalName xmlUniversalName, string prefix, string value)
		{
			this.xmlUniversalName = xmlUniversalName;
			this.prefix = prefix ?? String.Empty;
			this.val = value ?? String.Empty;
		}

		/// <summary>
		/// Полное имя атрибута: "префикс:имя" или просто имя, если префикса нет.
		/// </summary>
		public string XmlName
		{
			get
			{
				string localName = xmlUniversalName != null ? xmlUniversalName.XmlLocalName : String.Empty;
				return !String.IsNullOrEmpty(prefix) ? prefix + ':' + localName : localName;
			}
		}

		public string Value
		{
			get { return val; }
		}
	}
}
