using System;
using System.Xml;

using Nordenex.Services.Syndication;

namespace Nordenex.Services.Xml
{
	/// <summary>
	/// XML-элемент.
	/// </summary>
	public class BXXmlElement
	{
		/// <summary>
		/// Универсальное имя XML-элемента.
		/// </summary>
		protected BXXmlUniversalName xmlUniversalName;
		/// <summary>
		/// Префикс имени XML-элемента.
		/// </summary>
		private string prefix = String.Empty;
		/// <summary>
		/// Значение XML-элемента.
		/// </summary>
		private string val = String.Empty;
		/// <summary>
		/// Пространства имен.
		/// </summary>
		private BXXmlNamespaceCollection namespaces = null;
		/// <summary>
		/// Полное имя XML-элемента (по умолчанию значение будет пустым).
		/// </summary>
		private string name = null;
		/// <summary>
		/// Атрибуты.
		/// </summary>
		private BXXmlAttributeCollection attributes = null;
		/// <summary>
		/// Дочерние XML-элементы.
		/// </summary>
		private BXXmlElementCollection elements = null;

		/// <summary>
		/// Конструктор.
		/// </summary>
		public BXXmlElement()
		{
		}

		/// <summary>
		/// Конструктор. Читает XML-элемент из указанного XML-считывателя
		/// с помощью метода <see cref="ReadFromXml"/>.
		/// </summary>
		/// <param name="reader">XML-считыватель.</param>
		/// <exception cref="ArgumentNullException"><paramref name="reader"/> равен null.</exception>
		public BXXmlElement(System.Xml.XmlReader reader) {
			// ReadFromXml throws ArgumentNullException for a null reader, so this constructor does
			// the same. Any state read before that point is left at its field defaults.
			ReadFromXml(reader);
		}

		/// <summary>
		/// Gets or sets универсальное имя XML-элемента.
		/// </summary>
		public virtual BXXmlUniversalName XmlUniversalName {
			get { return xmlUniversalName; }
			// XmlName caches the composed name in the name field. Clearing it here makes the next
			// XmlName read rebuild it from the new universal name.
			set {
				xmlUniversalName = value;
				if (name != null)
					name = null;
			}
		}

		/// <summary>
		/// Пространства имен, относящиеся к текущему XML-элементу.
		/// </summary>
		public virtual BXXmlNamespaceCollection XmlNamespaces {
			// The collection is created on first access. Code that only needs to check for
			// namespaces should read the field, so it does not allocate an empty collection.
			get { return namespaces ?? (namespaces = new BXXmlNamespaceCollection()); }
		}

		/// <summary>
		/// Gets or sets префикс имени XML-элемента.
		/// </summary>
		public virtual string Prefix {
			get { return prefix; }
			set {
				// A null prefix is stored as an empty string, so XmlName never has to handle a
				// null prefix.
				prefix = value ?? String.Empty;
				// The cached name depends on the prefix, so the cache is dropped and XmlName
				// rebuilds it on its next read.
				if (name != null)
					name = null;
			}
		}

		/// <summary>
		/// Gets полное имя XML-элемента.
		/// </summary>
		public virtual string XmlName {
			get {
				// The result is computed once and cached until XmlUniversalName or Prefix changes.
				// For example, prefix "slash" with local name "comments" gives "slash:comments",
				// and an empty prefix gives just "comments". With no universal name the cached
				// result is an empty string, and every element in that state matches only an empty
				// lookup name.
				return name ?? (name = xmlUniversalName != null ? !String.IsNullOrEmpty(prefix)
					? prefix + ':' + xmlUniversalName.XmlLocalName : xmlUniversalName.XmlLocalName : String.Empty);
			}
		}

		/// <summary>
		/// Gets значение XML-элемента.
		/// </summary>
		public string Value {
			// This holds only the last text node read directly inside the element, as set in
			// ReadFromXml. Text in child elements is not included, and CDATA sections are not
			// collected.
			get { return val; }
		}

		/// <summary>
		/// Gets коллекция атрибутов.
		/// </summary>
		public virtual BXXmlAttributeCollection Attributes {
			get { return attributes ?? (attributes = new BXXmlAttributeCollection()); }
		}

		/// <summary>
		/// Gets коллекция дочерних XML-элементов.
		/// </summary>
		public virtual BXXmlElementCollection Elements {
			get { return elements ?? (elements = new BXXmlElementCollection()); }
		}

		/// <summary>
		/// Попробовать получить строковое значение XML-элемента по указанному пути
		/// (с учетом регистра имен элементов).
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="s">Cтроковое значение XML-элемента, найденного по указанному пути.
		/// Значение параметра не определено, если значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение XML-элемента, указанного по заданному пути,
		/// удачно получено, иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool TryGetElementValueAsString(string path, out string s) {
			return TryGetElementValueAsString(path, false, out s);
		}

		/// <summary>
		/// Попробовать получить строковое значение XML-элемента по указанному пути с указанием,
		/// следует ли учитывать регистр при сравнении имен XML-элементов.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="ignoreCase">Значение true, если при сравнении необходимо игнорировать
		/// регистр имен элементов, иначе - false.</param>
		/// <param name="s">Cтроковое значение XML-элемента, найденного по указанному пути.
		/// Значение параметра не определено, если значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение XML-элемента, указанного по заданному пути,
		/// удачно получено, иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool TryGetElementValueAsString(string path, bool ignoreCase, out string s) {
			// The path is checked before the children, so an empty path throws even on an element
			// that has no children.
			if (String.IsNullOrEmpty(path))
				throw new ArgumentException("Is not defined", "path");
			s = String.Empty;
			// Reading the field instead of the Elements property avoids creating an empty
			// collection just to search it. A leaf element returns false at once.
			if (elements == null)
				return false;

			// Each segment is matched against the full prefixed XmlName of one level, and only the
			// first match at that level is followed. "channel/item/title" therefore reads the
			// title of the first item of the first channel. An empty segment, as in "a//b" or a
			// trailing "/", makes FindByName throw ArgumentNullException.
			string[] nodes = path.Split('/');
			BXXmlElement e = this;
			for (int i = 0; i < nodes.Length && e != null; i++)
				e = e.Elements.FindByName(nodes[i], ignoreCase);
			if (e == null)
				return false;

			// An element that exists but has no text still returns true, with an empty string.
			s = e.Value;
			return true;
		}

		/// <summary>
		/// Получить строковое значение XML-элемента по указанному пути.
		/// Регистр имен XML-элементов в указанном пути при сравнении учитывается.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="defaultValue">Значение XML-элемента по умолчанию, возвращаемое
		/// в том случае, если не удается найти XML-элемент по заданному пути. Может быть
		/// равным null.</param>
		/// <returns>Строковое значение XML-элемента, найденного по указанному пути.</returns>
		public string GetElementValueAsString(string path, string defaultValue) {
			string s;
			return !TryGetElementValueAsString(path, false, out s) ? defaultValue : s;
		}

		/// <summary>
		/// Попробовать получить логическое значение XML-элемента по указанному пути с указанием,
		/// следует ли учитывать регистр при сравнении имен XML-элементов.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="ignoreCase">Значение true, если при сравнении необходимо игнорировать
		/// регистр имен элементов, иначе - false.</param>
		/// <param name="b">Логическое значение XML-элемента, найденного по указанному пути.
		/// Значение параметра не определено, если значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение XML-элемента, указанного по заданному пути,
		/// удачно получено, иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool TryGetElementValueAsBoolean(string path, bool ignoreCase, out bool b) {
			if (String.IsNullOrEmpty(path))
				throw new ArgumentException("Is not defined", "path");
			b = false;
			if (elements == null)
				return false;

			string[] nodes = path.Split('/');
			BXXmlElement e = this;
			for (int i = 0; i < nodes.Length && e != null; i++)
				e = e.Elements.FindByName(nodes[i], ignoreCase);
			if (e == null)
				return false;

			// Boolean.TryParse accepts only "true" or "false" in any case, with surrounding
			// whitespace allowed. A value such as "1" or "yes" returns false.
			return Boolean.TryParse(e.Value, out b);
		}

		/// <summary>
		/// Попробовать получить логическое значение XML-элемента по указанному пути
		/// (с учетом регистра имен элементов).
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="b">Логическое значение XML-элемента, найденного по указанному пути.
		/// Значение параметра не определено, если значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение XML-элемента, указанного по заданному пути,
		/// удачно получено, иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null или является
		/// пустой строкой ("").</exception>
		public bool TryGetElementValueAsBoolean(string path, out bool b) {
			return TryGetElementValueAsBoolean(path, false, out b);
		}

		/// <summary>
		/// Получить логическое значение XML-элемента по указанному пути. Регистр имен
		/// XML-элементов в указанном пути при сравнении учитывается.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="defaultValue">Значение XML-элемента по умолчанию, возвращаемое
		/// в том случае, если не удается найти XML-элемент по заданному пути.</param>
		/// <returns>Логическое значение XML-элемента, найденного по указанному пути.</returns>
		public bool GetElementValueAsBoolean(string path, bool defaultValue) {
			bool b;
			return !TryGetElementValueAsBoolean(path, false, out b) ? defaultValue : b;
		}

		/// <summary>
		/// Попробовать получить 32-битовое целое знаковое числа значение XML-элемента
		/// по указанному пути (с учетом регистра имен элементов).
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="n">32-битовое целое знаковое число значение XML-элемента,
		/// найденного по указанному пути. Значение параметра не определено, если
		/// значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение XML-элемента, указанного по заданному пути,
		/// удачно получено, иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool TryGetElementValueAsInt32(string path, out int n) {
			return TryGetElementValueAsInt32(path, false, out n);
		}

		/// <summary>
		/// Попробовать получить 32-битовое целое знаковое числа значение XML-элемента по
		/// указанному пути с указанием, следует ли учитывать регистр при сравнении
		/// имен XML-элементов.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="ignoreCase">Значение true, если при сравнении необходимо игнорировать
		/// регистр имен элементов, иначе - false.</param>
		/// <param name="n">32-битовое целое знаковое число значение XML-элемента,
		/// найденного по указанному пути. Значение параметра не определено, если
		/// значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение XML-элемента, указанного по заданному пути,
		/// удачно получено, иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool TryGetElementValueAsInt32(string path, bool ignoreCase, out int n) {
			if (String.IsNullOrEmpty(path))
				throw new ArgumentException("Is not defined", "path");
			n = 0;
			if (elements == null)
				return false;

			string[] nodes = path.Split('/');
			BXXmlElement e = this;
			for (int i = 0; i < nodes.Length && e != null; i++)
				e = e.Elements.FindByName(nodes[i], ignoreCase);
			if (e == null)
				return false;

			// Int32.TryParse uses the current culture and default integer styles. A value outside
			// the Int32 range, such as "3000000000", returns false rather than throwing.
			return Int32.TryParse(e.Value, out n);
		}

		/// <summary>
		/// Получить 32-битовое целое знаковое число значение XML-элемента по указанному пути.
		/// Регистр имен XML-элементов в указанном пути при сравнении учитывается.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="defaultValue">Значение XML-элемента по умолчанию, возвращаемое
		/// в том случае, если не удается найти XML-элемент по заданному пути.</param>
		/// <returns>32-битовое целое знаковое число значение XML-элемента, найденного
		/// по указанному пути.</returns>
		public int GetElementValueAsInt32(string path, int defaultValue) {
			int n;
			return !TryGetElementValueAsInt32(path, false, out n) ? defaultValue : n;
		}

		/// <summary>
		/// Попробовать получить DateTime-значение XML-элемента по указанному пути с указанием,
		/// следует ли учитывать регистр при сравнении имен XML-элементов.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="ignoreCase">Значение true, если при сравнении необходимо игнорировать
		/// регистр имен элементов, иначе - false.</param>
		/// <param name="format">Cтрока формата, задающего строковое представление
		/// DateTime-значения XML-элемента, найденного по указанному пути.</param>
		/// <param name="provider">Информация о формате, относящаяся к определенной культуре.</param>
		/// <param name="styles">Битовая комбинация перечисления AllowWhiteSpaces и/или
		/// AssumeUniversal, указывающая стиль, который может присутствовать в строковом
		/// представлении DateTime-значения XML-элемента, найденного по указанному пути.</param>
		/// <param name="t">DateTime-значения XML-элемента, найденного по указанному пути.
		/// Значение параметра не определено, если значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение XML-элемента, указанного по заданному пути,
		/// удачно получено, иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool TryGetElementValueAsDateTime(string path, bool ignoreCase, string format,
			System.IFormatProvider provider, System.Globalization.DateTimeStyles styles,
			out DateTime t)
		{
			if (String.IsNullOrEmpty(path))
				throw new ArgumentException("Is not defined", "path");
			// On every false return the output is the current local time, not DateTime.MinValue.
			// Callers must rely on the return value.
			t = DateTime.Now;
			if (elements == null)
				return false;

			string[] nodes = path.Split('/');
			BXXmlElement e = this;
			for (int i = 0; i < nodes.Length && e != null; i++)
				e = e.Elements.FindByName(nodes[i], ignoreCase);
			if (e == null)
				return false;

			// The default format has no fraction or offset part. "2010-05-01T12:30:00" parses, but
			// "2010-05-01T12:30:00Z" does not.
			if (String.IsNullOrEmpty(format))
				format = "yyyy-MM-ddTHH:mm:ss";
			// With no provider given, the result depends on the culture of the current thread.
			if (provider == null)
				provider = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
			// TryParseExact needs the whole value to fit the format. Extra text only passes if
			// styles allow the whitespace around it.
			return DateTime.TryParseExact(e.Value, format, provider, styles, out t);
		}

		/// <summary>
		/// Попробовать получить double-значение XML-элемента по указанному пути с указанием,
		/// следует ли учитывать регистр при сравнении имен XML-элементов.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="ignoreCase">Значение true, если при сравнении необходимо игнорировать
		/// регистр имен элементов, иначе - false.</param>
		/// <param name="styles">Битовая комбинация перечисления NumberStyles,
		/// указывающая стиль, который может присутствовать в double-значении
		/// XML-элемента, найденного по указанному пути.</param>
		/// <param name="provider">Информация о формате, относящаяся к определенной культуре
		/// double-значения XML-элемента, найденного по указанному пути.</param>
		/// <param name="d">Double-значение XML-элемента, найденного по указанному пути.
		/// Значение параметра не определено, если значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение XML-элемента, указанного по заданному пути,
		/// удачно получено, иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool TryGetElementValueAsDouble(string path, bool ignoreCase,
			System.Globalization.NumberStyles styles, System.IFormatProvider provider,
			out double d)
		{
			if (String.IsNullOrEmpty(path))
				throw new ArgumentException("Is not defined", "path");
			d = 0.0;
			if (elements == null)
				return false;

			string[] nodes = path.Split('/');
			BXXmlElement e = this;
			for (int i = 0; i < nodes.Length && e != null; i++)
				e = e.Elements.FindByName(nodes[i], ignoreCase);
			if (e == null)
				return false;

			// With no provider, the decimal separator comes from the current culture. Under a
			// culture that uses a comma, "1.5" fails or parses differently, depending on styles.
			if (provider == null)
				provider = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;
			return Double.TryParse(e.Value, styles, provider, out d);
		}

		/// <summary>
		/// Получить double-значение XML-элемента по указанному пути.
		/// Регистр имен XML-элементов в указанном пути при сравнении учитывается.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="styles">Битовая комбинация перечисления NumberStyles,
		/// указывающая стиль, который может присутствовать в double-значении
		/// XML-элемента, найденного по указанному пути.</param>
		/// <param name="provider">Информация о формате, относящаяся к определенной культуре
		/// double-значения XML-элемента, найденного по указанному пути.</param>
		/// <param name="defaultValue">Double-значения XML-элемента по умолчанию, возвращаемое
		/// в том случае, если не удается найти XML-элемент по заданному пути.</param>
		/// <returns>Double-значение XML-элемента, найденного по указанному пути.</returns>
		public double GetElementValueAsDouble(string path,
			System.Globalization.NumberStyles styles, System.IFormatProvider provider,
			double defaultValue)
		{
			double d;
			return !TryGetElementValueAsDouble(path, false, styles, provider, out d)
				? defaultValue : d;
		}

		/// <summary>
		/// Попробовать получить Decimal-значение XML-элемента по указанному пути с указанием,
		/// следует ли учитывать регистр при сравнении имен XML-элементов.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="ignoreCase">Значение true, если при сравнении необходимо игнорировать
		/// регистр имен элементов, иначе - false.</param>
		/// <param name="styles">Битовая комбинация перечисления NumberStyles,
		/// указывающая стиль, который может присутствовать в Decimal-значении
		/// XML-элемента, найденного по указанному пути.</param>
		/// <param name="provider">Информация о формате, относящаяся к определенной культуре
		/// Decimal-значения XML-элемента, найденного по указанному пути.</param>
		/// <param name="m">Decimal-значение XML-элемента, найденного по указанному пути.
		/// Значение параметра не определено, если значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение XML-элемента, указанного по заданному пути,
		/// удачно получено, иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool TryGetElementValueAsDecimal(string path, bool ignoreCase,
			System.Globalization.NumberStyles styles, System.IFormatProvider provider,
			out decimal m)
		{
			if (String.IsNullOrEmpty(path))
				throw new ArgumentException("Is not defined", "path");
			m = 0;
			if (elements == null)
				return false;

			string[] nodes = path.Split('/');
			BXXmlElement e = this;
			for (int i = 0; i < nodes.Length && e != null; i++)
				e = e.Elements.FindByName(nodes[i], ignoreCase);
			if (e == null)
				return false;

			// As with Double, a null provider falls back to the current culture's number format.
			if (provider == null)
				provider = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;
			return Decimal.TryParse(e.Value, styles, provider, out m);
		}

		/// <summary>
		/// Получить Decimal-значение XML-элемента по указанному пути.
		/// Регистр имен XML-элементов в указанном пути при сравнении учитывается.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="styles">Битовая комбинация перечисления NumberStyles,
		/// указывающая стиль, который может присутствовать в Decimal-значении
		/// XML-элемента, найденного по указанному пути.</param>
		/// <param name="provider">Информация о формате, относящаяся к определенной культуре
		/// Decimal-значения XML-элемента, найденного по указанному пути.</param>
		/// <param name="defaultValue">Decimal-значения XML-элемента по умолчанию,
		/// возвращаемое в том случае, если не удается найти XML-элемент по заданному пути.</param>
		/// <returns>Decimal-значение XML-элемента, найденного по указанному пути.</returns>
		public decimal GetElementValueAsDecimal(string path,
			System.Globalization.NumberStyles styles, System.IFormatProvider provider,
			decimal defaultValue)
		{
			decimal m;
			return !TryGetElementValueAsDecimal(path, false, styles, provider, out m)
				? defaultValue : m;
		}

		/// <summary>
		/// Получить все XML-элементы, указанные по заданному пути.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="ignoreCase">Значение true, если при сравнении необходимо игнорировать
		/// регистр имен элементов, иначе - false.</param>
		/// <returns>Массив всех XML-элементов, указанных по заданному пути.
		/// Не равен null и не содержит элементов, равных null.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null
		/// или является пустой строкой ("").</exception>
		public BXXmlElement[] GetElements(string path, bool ignoreCase) {
			// All segments but the last follow the first match at each level. The last segment
			// collects every match at that level. "channel/item" returns all items of the first
			// channel only.
			if (String.IsNullOrEmpty(path))
				throw new ArgumentException("Is not defined", "path");
			// A leaf element yields an empty array, never null.
			if (elements == null)
				return new BXXmlElement[0];
			string[] ss = path.Split('/');
			BXXmlElement e = this;
			// For a one-segment path the loop does not run, so matching is done among the direct
			// children of this element.
			for (int i = 0; i < ss.Length - 1 && e != null; i++)
				e = e.Elements.FindByName(ss[i], ignoreCase);
			return e == null ? new BXXmlElement[0]
				: e.Elements.FindAllByName(ss[ss.Length - 1], ignoreCase);
		}

		/// <summary>
		/// Получить все XML-элементы, указанные по заданному пути
		/// (с учетом регистра имен XML-элементов).
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <returns>Массив всех XML-элементов, указанных по заданному пути.
		/// Не равен null и не содержит элементов, равных null.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null или является пустой
		/// строкой ("").</exception>
		public BXXmlElement[] GetElements(string path) {
			return GetElements(path, false);
		}

		/// <summary>
		/// Получить первый XML-элемент, указанный по заданному пути.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="ignoreCase">Значение true, если при сравнении необходимо игнорировать
		/// регистр имен элементов, иначе - false.</param>
		/// <returns>Первый XML-элемент, указанный по заданному пути. Если извлечь указанный
		/// по пути XML-элемент не удалось, то возвращается значение null.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null
		/// или является пустой строкой ("").</exception>
		public BXXmlElement GetFirstElement(string path, bool ignoreCase) {
			BXXmlElement[] e = GetElements(path, ignoreCase);
			// An empty result is mapped to null. This never throws on a missing path, only on an
			// empty one.
			return e.Length > 0 ? e[0] : null;
		}

		/// <summary>
		/// Получить первый XML-элемент, указанный по заданному пути
		/// (с учетом регистра имен XML-элементов).
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <returns>Первый XML-элемент, указанный по заданному пути. Если извлечь указанный
		/// по пути XML-элемент не удалось, то возвращается значение null.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null или является пустой
		/// строкой ("").</exception>
		public BXXmlElement GetFirstElement(string path) {
			return GetFirstElement(path, false);
		}

		/// <summary>
		/// Получить массив строковых значений всех XML-элементов, указанных по заданному пути.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <param name="ignoreCase">Значение true, если при сравнении необходимо игнорировать
		/// регистр имен элементов, иначе - false.</param>
		/// <returns>Массив строковых значений найденных XML-элементов.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null
		/// или является пустой строкой ("").</exception>
		public string[] GetElementValuesAsStrings(string path, bool ignoreCase) {
			if (String.IsNullOrEmpty(path))
				throw new ArgumentException("Is not defined", "path");
			// The array keeps the document order of the matched elements. An element without text
			// contributes an empty string.
			BXXmlElement[] e = GetElements(path, ignoreCase);
			string[] ss = new string[e.Length];
			for (int i = 0; i < e.Length; i++)
				ss[i] = e[i].Value;
			return ss;
		}

		/// <summary>
		/// Получить массив строковых значений всех XML-элементов, указанных по заданному пути.
		/// Регистр имен XML-элементов в указанном пути при сравнении учитывается.
		/// </summary>
		/// <param name="path">Отделённый косой чертой список имен XML-элементов,
		/// представляющий путь. Не может быть равным null.</param>
		/// <returns>Массив строковых значений найденных XML-элементов.</returns>
		/// <exception cref="ArgumentException"><paramref name="path"/> равен null
		/// или является пустой строкой ("").</exception>
		public string[] GetElementValuesAsStrings(string path) {
			return GetElementValuesAsStrings(path, false);
		}

		/// <summary>
		/// Попробовать получить строковое значение атрибута с указанным именем.
		/// </summary>
		/// <param name="name">Имя атрибута. Не может быть равным null.</param>
		/// <param name="s">Строковое значение атрибута с заданным именем. Значение параметра
		/// не определено, если значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение атрибута с заданным именем удачно получено,
		/// иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="name"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool TryGetAttributeAsString(string name, out string s) {
			if (String.IsNullOrEmpty(name))
				throw new ArgumentException("Is not defined", "name");
			s = String.Empty;
			// The field is tested directly so that a lookup on an element without attributes does
			// not create the collection.
			if (attributes == null || attributes.Count == 0)
				return false;
			int i = attributes.FindIndexByName(name);
			if (i < 0)
				return false;
			s = attributes[i].Value;
			return true;
		}

		/// <summary>
		/// Попробовать получить логическое значение атрибута с указанным именем.
		/// </summary>
		/// <param name="name">Имя атрибута. Не может быть равным null.</param>
		/// <param name="b">Логическое значение атрибута с заданным именем. Значение параметра
		/// не определено, если значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение атрибута с заданным именем удачно получено,
		/// иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="name"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool TryGetAttributeAsBoolean(string name, out bool b) {
			if (String.IsNullOrEmpty(name))
				throw new ArgumentException("Is not defined", "name");
			b = false;
			if (attributes == null || attributes.Count == 0)
				return false;
			int i = attributes.FindIndexByName(name);
			// Like the element version, only "true" and "false" in any case parse.
			return i < 0 ? false : Boolean.TryParse(attributes[i].Value, out b);
		}

		/// <summary>
		/// Попробовать получить 32-битовое целое знаковое число значение атрибута с указанным именем.
		/// </summary>
		/// <param name="name">Имя атрибута. Не может быть равным null.</param>
		/// <param name="i">32-битовое целое знаковое число значение атрибута с заданным именем.
		/// Значение параметра не определено, если значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение атрибута с заданным именем удачно получено,
		/// иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="name"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool TryGetAttributeAsInt32(string name, out int i) {
			if (String.IsNullOrEmpty(name))
				throw new ArgumentException("Is not defined", "name");
			i = 0;
			if (attributes == null || attributes.Count == 0)
				return false;
			int j = attributes.FindIndexByName(name);
			return j < 0 ? false : Int32.TryParse(attributes[j].Value, out i);
		}

		/// <summary>
		/// Попробовать получить DateTime-значение атрибута с указанным именем.
		/// </summary>
		/// <param name="name">Имя атрибута. Не может быть равным null.</param>
		/// <param name="format">Cтрока формата, задающего строковое представление
		/// DateTime-значения атрибута с заданным именем.</param>
		/// <param name="provider">Информация о формате, относящаяся к определенной культуре.</param>
		/// <param name="styles">Битовая комбинация перечисления AllowWhiteSpaces и/или
		/// AssumeUniversal, указывающая стиль, который может присутствовать в строковом
		/// представлении DateTime-значения атрибута с заданным именем.</param>
		/// <param name="t">DateTime-значение атрибута с заданным именем. Значение параметра
		/// не определено, если значение, возвращаемое методом, false.</param>
		/// <returns>Значение true, если значение атрибута с заданным именем удачно получено,
		/// иначе - false.</returns>
		/// <exception cref="ArgumentException"><paramref name="name"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool TryGetAttributeAsDateTime(string name, string format,
			System.IFormatProvider provider, System.Globalization.DateTimeStyles styles,
			out DateTime t)
		{
			if (String.IsNullOrEmpty(name))
				throw new ArgumentException("Is not defined", "name");
			// On failure the output is the current local time, as in TryGetElementValueAsDateTime.
			t = DateTime.Now;
			if (attributes == null || attributes.Count == 0)
				return false;
			int i = attributes.FindIndexByName(name);
			if (i < 0)
				return false;
			// This uses the same default format and culture fallback as the element lookup, so
			// attributes and elements parse dates alike.
			if (String.IsNullOrEmpty(format))
				format = "yyyy-MM-ddTHH:mm:ss";
			if (provider == null)
				provider = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
			return DateTime.TryParseExact(attributes[i].Value, format, provider, styles, out t);
		}

		/// <summary>
		/// Получить строковое значение атрибута с указанным именем.
		/// </summary>
		/// <param name="name">Имя атрибута. Не может быть равным null.</param>
		/// <param name="defaultValue">Строковое значение атрибута по умолчанию, возвращаемое
		/// в том случае, если не удается найти атрибут с указанным именем. Может быть равным null.</param>
		/// <returns>Строковое значение атрибута с заданным именем.</returns>
		/// <exception cref="ArgumentException"><paramref name="name"/> равен null
		/// или является пустой строкой ("").</exception>
		public string GetAttributeAsString(string name, string defaultValue) {
			string s;
			return !TryGetAttributeAsString(name, out s) ? defaultValue : s;
		}

		/// <summary>
		/// Получить логическое значение атрибута с указанным именем.
		/// </summary>
		/// <param name="name">Имя атрибута. Не может быть равным null.</param>
		/// <param name="defaultValue">Логическое значение атрибута по умолчанию, возвращаемое
		/// в том случае, если не удается найти атрибут с указанным именем.</param>
		/// <returns>Логическое значение атрибута с заданным именем.</returns>
		/// <exception cref="ArgumentException"><paramref name="name"/> равен null
		/// или является пустой строкой ("").</exception>
		public bool GetAttributeAsBoolean(string name, bool defaultValue) {
			bool b;
			return !TryGetAttributeAsBoolean(name, out b) ? defaultValue : b;
		}

		/// <summary>
		/// Получить 32-битовое целое знаковое число значение атрибута с указанным именем.
		/// </summary>
		/// <param name="name">Имя атрибута. Не может быть равным null.</param>
		/// <param name="defaultValue">32-битовое целое знаковое число значение атрибута по умолчанию,
		/// возвращаемое в том случае, если не удается найти атрибут с указанным именем.</param>
		/// <returns>32-битовое целое знаковое число значение атрибута с заданным именем.</returns>
		/// <exception cref="ArgumentException"><paramref name="name"/> равен null
		/// или является пустой строкой ("").</exception>
		public int GetAttributeAsInt32(string name, int defaultValue) {
			int i;
			return !TryGetAttributeAsInt32(name, out i) ? defaultValue : i;
		}

		/// <summary>
		/// Получить DateTime-значение атрибута с указанным именем.
		/// </summary>
		/// <param name="name">Имя атрибута. Не может быть равным null.</param>
		/// <param name="format">Cтрока формата, задающего строковое представление
		/// DateTime-значения атрибута с заданным именем.</param>
		/// <param name="provider">Информация о формате, относящаяся к определенной культуре.</param>
		/// <param name="styles">Битовая комбинация перечисления AllowWhiteSpaces и/или
		/// AssumeUniversal, указывающая стиль, который может присутствовать в строковом
		/// представлении DateTime-значения атрибута с заданным именем.</param>
		/// <param name="defaultValue">DateTime-значение указанного атрибута по умолчанию, возвращаемое
		/// в том случае, если не удается найти атрибут с указанным именем.</param>
		/// <returns>DateTime-значение атрибута с заданным именем.</returns>
		/// <exception cref="ArgumentException"><paramref name="name"/> равен null
		/// или является пустой строкой ("").</exception>
		public DateTime GetAttributeAsDateTime(string name, string format,
			System.IFormatProvider provider, System.Globalization.DateTimeStyles styles,
			DateTime defaultValue)
		{
			DateTime t;
			return !TryGetAttributeAsDateTime(name, format, provider, styles, out t)
				? defaultValue : t;
		}

		/// <summary>
		/// Прочитать атрибуты и пространства имен текущего элемента XML-считывателя.
		/// После выполнения метода считыватель будет позиционирован на текущем элементе.
		/// Метод удаляет предварительно добавленные атрибуты и пространства имен.
		/// </summary>
		/// <param name="reader">XML-считыватель.</param>
		/// <param name="ignoredNames">Массив полных имен игнорируемых XML-атрибутов.
		/// Элементы массива не равны null. Может быть равным null.</param>
		/// <exception cref="ArgumentNullException"><paramref name="reader"/> equals null.</exception>
		protected void ReadAttributesFromXml(XmlReader reader, string[] ignoredNames) {
			if (reader == null)
				throw new ArgumentNullException("reader");
			// MoveToContent skips declarations, comments and whitespace so that the attributes
			// come from the element itself.
			reader.MoveToContent();
			// Earlier attributes and namespaces are removed first, so repeated reads replace the
			// data rather than add to it.
			if (Attributes.Count > 0)
				Attributes.Clear();
			if (XmlNamespaces.Count > 0)
				XmlNamespaces.Clear();
			if (reader.HasAttributes) {
				// This is computed once outside the loop, so an empty or null list skips the
				// per-attribute search.
				bool isIgnored = ignoredNames != null && ignoredNames.Length > 0;
				while (reader.MoveToNextAttribute()) {
					// A plain "xmlns" attribute declares the default namespace. It is stored with
					// an empty prefix and never becomes an attribute. The upper-case comparison
					// makes this test ignore case.
					if (String.Equals(reader.Name.ToUpperInvariant(),
						"XMLNS", StringComparison.Ordinal))
					{
						XmlNamespaces.Add(new BXXmlNamespace(reader.Value, String.Empty));
					}
					else if (String.Equals(reader.Prefix.ToUpperInvariant(),
						"XMLNS", StringComparison.Ordinal))
					{
						XmlNamespaces.Add(new BXXmlNamespace(reader.Value, reader.LocalName));
					}
					else {
						if (isIgnored &&
							Array.FindIndex(ignoredNames, new Predicate<string>(delegate(string name) {
								// Ignored names are compared ordinally with the prefixed form.
								// "xml:lang" skips only that attribute, not a "lang" without a
								// prefix.
								return String.Equals(name, String.IsNullOrEmpty(reader.Prefix)
								? reader.LocalName : reader.Prefix + ':' + reader.LocalName);
							})) >= 0)
						{
							continue;
						}
						Attributes.Add(new BXXmlElementAttribute(new BXXmlUniversalName(
							reader.LocalName, reader.NamespaceURI), reader.Prefix, reader.Value));
					}
				}
				// MoveToNextAttribute leaves the reader on the last attribute. Moving back to the
				// element keeps the caller's next Read and the IsEmptyElement test correct.
				reader.MoveToElement();
			}
		}

		/// <summary>
		/// Прочитать XML-элемент из заданного XML-считывателя и добавить его в коллекцию
		/// дочерних элементов. Метод может быть переопределен в классах-потомках.
		/// </summary>
		/// <param name="reader">XML-считыватель.</param>
		/// <exception cref="ArgumentNullException"><paramref name="reader"/> равен null.</exception>
		public virtual void ReadElement(XmlReader reader) {
			if (reader == null)
				throw new ArgumentNullException("reader");
			// A plain BXXmlElement is always created here. Subclasses override this to build typed
			// children.
			BXXmlElement e = new BXXmlElement();
			e.ReadFromXml(reader);
			Elements.Add(e);
		}

		/// <summary>
		/// Чтение XML-элемента. Все XML-элементы, расположенные в текущем теге, считываются
		/// и добавляются в коллекцию дочерних элементов. Данный метод очищает поля, коллекции
		/// Attributes и Elements перед чтением XML-элемента. Если текущий узел считывателя
		/// не является элементом, то чтение не выполняется.
		/// </summary>
		/// <param name="reader">XML-считыватель.</param>
		/// <exception cref="ArgumentNullException"><paramref name="reader"/> равен null.</exception>
		/// <exception cref="XmlException"><paramref name="reader"/> содержит некорректный XML.</exception>
		public void ReadFromXml(XmlReader reader) {
			if (reader == null)
				throw new ArgumentNullException("reader");
			reader.MoveToContent();
			// Every field is reset before the node type is checked. Reading a non-element node
			// therefore leaves an empty element, not the old data.
			xmlUniversalName = null;
			name = null;
			prefix = String.Empty;
			val = String.Empty;
			if (Attributes.Count > 0)
				Attributes.Clear();
			if (Elements.Count > 0)
				Elements.Clear();
			if (reader.NodeType != XmlNodeType.Element)
				return;
			// The name is taken before ReadAttributesFromXml moves through the attributes. That
			// method then returns the reader to the element.
			xmlUniversalName = new BXXmlUniversalName(reader);
			prefix = reader.Prefix;
			ReadAttributesFromXml(reader, null);
			// An empty element such as <a/> has no subtree. Reading one would go past the element,
			// so it is skipped.
			if (!reader.IsEmptyElement) {
				// ReadSubtree limits reading to this element. Disposing it leaves the outer reader
				// on this element's end tag, so the caller continues with the next sibling.
				using (XmlReader subtreeReader = reader.ReadSubtree()) {
					// This puts the subtree reader on the element itself. The first Read then
					// moves into its content, not onto the element again.
					subtreeReader.MoveToContent();
					while (subtreeReader.Read()) {
						if (subtreeReader.NodeType == XmlNodeType.Element) {
							// The nested call uses the same subtree reader and consumes the whole
							// child, so the loop goes on after the child's end tag. Children are
							// built by ReadElement, which subclasses may override.
							ReadElement(subtreeReader);
						} else if (subtreeReader.NodeType == XmlNodeType.Text)
							val = subtreeReader.Value;
					}
				}
			}
		}
	}
}
