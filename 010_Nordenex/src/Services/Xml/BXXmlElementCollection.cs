using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Nordenex.Services.Syndication;

namespace Nordenex.Services.Xml
{
	/// <summary>
	/// Коллекция XML-элементов.
	/// </summary>
	public class BXXmlElementCollection : Collection<BXXmlElement>
	{
		/// <summary>
		/// Найти элемент с указанным именем (с учетом регистра).
		/// </summary>
		/// <param name="name">Полное имя XML-элемента. Не может быть равным null.</param>
		/// <returns>Индекс первого найденного элемента с указанным именем или -1,
		/// если элемент не найден.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="name"/> равен null
		/// или является пустой строкой ("").</exception>
		public int FindIndexByName(string name) {
			return FindIndexByName(name, false);
		}

		/// <summary>
		/// Найти элемент с указанным именем.
		/// </summary>
		/// <param name="name">Полное имя XML-элемента. Не может быть равным null.</param>
		/// <param name="ignoreCase">Значение true, если при сравнении необходимо игнорировать
		/// регистр имен элементов, иначе - false.</param>
		/// <returns>Индекс первого найденного элемента с указанным именем или -1,
		/// если элемент не найден.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="name"/> равен null
		/// или является пустой строкой ("").</exception>
		public int FindIndexByName(string name, bool ignoreCase) {
			// An empty name throws ArgumentNullException too, not ArgumentException. Path lookups
			// with an empty segment fail with this exception.
			if (String.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");
			for (int i = 0; i < Count; i++) {
				BXXmlElement e = this[i];
				// Null entries are skipped. The comparison uses the full prefixed XmlName, so
				// "title" does not find "dc:title".
				if (e != null && String.Equals(e.XmlName, name,
					ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Найти элемент с указанным именем (с учетом регистра).
		/// </summary>
		/// <param name="name">Имя элемента. Не может быть равным null.</param>
		/// <returns>Первый найденный XML-элемент с указанным именем
		/// или null, если элемент не найден.</returns>
		public BXXmlElement FindByName(string name) {
			return FindByName(name, false);
		}

		/// <summary>
		/// Найти элемент с указанным именем.
		/// </summary>
		/// <param name="name">Имя элемента. Не может быть равным null.</param>
		/// <param name="ignoreCase">Значение true, если при сравнении необходимо игнорировать
		/// регистр имен элементов, иначе - false.</param>
		/// <returns>Первый найденный XML-элемент с указанным именем
		/// или null, если элемент не найден.</returns>
		public BXXmlElement FindByName(string name, bool ignoreCase) {
			int i = FindIndexByName(name, ignoreCase);
			return i >= 0 ? this[i] : null;
		}

		/// <summary>
		/// Найти все элементы с указанным именем.
		/// </summary>
		/// <param name="name">Имя элемента. Не может быть равным null.</param>
		/// <param name="ignoreCase">Значение true, если при сравнении необходимо игнорировать
		/// регистр имен элементов, иначе - false.</param>
		/// <returns>Список XML-элементов. Не равен null и не содержит элементов, равных null.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="name"/> равен null
		/// или является пустой строкой ("").</exception>
		public BXXmlElement[] FindAllByName(string name, bool ignoreCase) {
			if (String.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");
			// The result keeps the order in which the elements appear in the collection.
			List<BXXmlElement> l = new List<BXXmlElement>();
			for (int i = 0; i < Count; i++) {
				BXXmlElement e = this[i];
				if (e != null && String.Equals(e.XmlName, name,
					ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
				{
					l.Add(e);
				}
			}
			return l.ToArray();
		}
	}
}
