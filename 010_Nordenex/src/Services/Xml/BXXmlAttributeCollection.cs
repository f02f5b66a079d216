using System;
using System.Collections.ObjectModel;

namespace Nordenex.Services.Xml
{
	/// <summary>
	/// Коллекция атрибутов XML-элемента.
	/// </summary>
	public class BXXmlAttributeCollection : Collection<BXXmlElementAttribute>
	{
		/// <summary>
		/// Найти атрибут с указанным полным именем (с учетом регистра).
		/// </summary>
		/// <param name="name">Полное имя атрибута. Не может быть равным null.</param>
		/// <returns>Индекс первого найденного атрибута или -1, если атрибут не найден.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="name"/> равен null
		/// или является пустой строкой ("").</exception>
		public int FindIndexByName(string name) {
			if (String.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");
			for (int i = 0; i < Count; i++) {
				BXXmlElementAttribute a = this[i];
				if (a != null && String.Equals(a.XmlName, name, StringComparison.Ordinal))
					return i;
			}
			return -1;
		}
	}
}
