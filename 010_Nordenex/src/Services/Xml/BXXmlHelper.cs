using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Xml;

namespace Nordenex.Services.Xml
{
	/// <summary>
	/// Обертка для работы с xml.
	/// </summary>
	public static class BXXmlHelper
	{
		#region public static string ReadXmlAttributeString(XmlReader reader, string attrName, string defaultValue)
		/// <summary>
		/// Считывает значение атрибута из xml-документа.
		/// </summary>
		/// <param name="reader">Объект, отвечающий за чтение xml.</param>
		/// <param name="attrName">Имя атрибута.</param>
		/// <param name="defaultValue">Значение по умолчанию.</param>
		/// <returns>Значение атрибута.</returns>
		public static string ReadXmlAttributeString(XmlReader reader, string attrName, string defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (String.IsNullOrEmpty(attrName))
				throw new ArgumentException("Is not defined!", "attrName");

			// A missing attribute returns the default and leaves the reader where it was.
			if (!reader.MoveToAttribute(attrName))
				return defaultValue;

			string value = reader.Value ?? defaultValue;
			// The reader is put back on the element so later reads are unaffected.
			reader.MoveToElement();
			return value;
		}
		#endregion

		#region public static int ReadXmlAttributeInt32(XmlReader reader, string attrName, int defaultValue)
		/// <summary>
		/// Считывает значение атрибута типа int из xml-документа.
		/// </summary>
		/// <param name="reader">Объект, отвечающий за чтение xml.</param>
		/// <param name="attrName">Имя атрибута.</param>
		/// <param name="defaultValue">Значение по умолчанию.</param>
		/// <returns>Значение атрибута.</returns>
		public static int ReadXmlAttributeInt32(XmlReader reader, string attrName, int defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (String.IsNullOrEmpty(attrName))
				throw new ArgumentException("Is not defined!", "attrName");

			if (!reader.MoveToAttribute(attrName))
				return defaultValue;

			string valueStr = reader.Value;
			// Moves back before parsing, so the reader is positioned correctly even if parsing
			// fails.
			reader.MoveToElement();
			if (String.IsNullOrEmpty(valueStr))
				return defaultValue;

			try
			{
				// Convert.ToInt32 follows the current culture; bad or overflowing text such as
				// "99999999999" returns the default.
				return System.Convert.ToInt32(valueStr);
			}
			catch
			{
				return defaultValue;
			}
		}
		#endregion

		#region public static double ReadXmlAttributeDouble(XmlReader reader, string attrName, double defaultValue)
		/// <summary>
		/// Считывает значение атрибута типа double из xml-документа.
		/// </summary>
		/// <param name="reader">Объект, отвечающий за чтение xml.</param>
		/// <param name="attrName">Имя атрибута.</param>
		/// <param name="defaultValue">Значение по умолчанию.</param>
		/// <returns>Значение атрибута.</returns>
		public static double ReadXmlAttributeDouble(XmlReader reader, string attrName, double defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (String.IsNullOrEmpty(attrName))
				throw new ArgumentException("Is not defined!", "attrName");

			if (!reader.MoveToAttribute(attrName))
				return defaultValue;

			string valueStr = reader.Value;
			reader.MoveToElement();
			if (String.IsNullOrEmpty(valueStr))
				return defaultValue;

			double value;
			// TryParse uses the current culture, so "1.5" may fail and return the default where
			// the separator is a comma.
			if (!Double.TryParse(valueStr, out value))
				return defaultValue;

			return value;
		}
		#endregion

		#region public static decimal ReadXmlAttributeDecimal(XmlReader reader, string attrName, NumberStyles styles, NumberFormatInfo format, decimal defaultValue)
		/// <summary>
		/// Считывает значение атрибута типа decimal из xml-документа.
		/// </summary>
		/// <param name="reader">Объект, отвечающий за чтение xml.</param>
		/// <param name="attrName">Имя атрибута.</param>
		/// <param name="styles">Стиль перобразования строки.</param>
		/// <param name="format">Объект, предоставляющий информацию о формате перобразования.</param>
		/// <param name="defaultValue">Значение по умолчанию.</param>
		/// <returns>Значение атрибута.</returns>
		public static decimal ReadXmlAttributeDecimal(XmlReader reader, string attrName, NumberStyles styles, NumberFormatInfo format, decimal defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (String.IsNullOrEmpty(attrName))
				throw new ArgumentException("Is not defined!", "attrName");

			if (!reader.MoveToAttribute(attrName))
				return defaultValue;

			string valueStr = reader.Value;
			reader.MoveToElement();
			if (String.IsNullOrEmpty(valueStr))
				return defaultValue;

			decimal value;
			if (!decimal.TryParse(valueStr, styles, format, out value))
				return defaultValue;

			return value;
		}
		#endregion

		#region public static bool ReadXmlAttributeBoolean(XmlReader reader, string attrName, bool defaultValue)
		/// <summary>
		/// Считывает значение атрибута типа Boolean из xml-документа.
		/// </summary>
		/// <param name="reader">Объект, отвечающий за чтение xml.</param>
		/// <param name="attrName">Имя атрибута.</param>
		/// <param name="defaultValue">Значение по умолчанию.</param>
		/// <returns>Значение атрибута.</returns>
		public static bool ReadXmlAttributeBoolean(XmlReader reader, string attrName, bool defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (String.IsNullOrEmpty(attrName))
				throw new ArgumentException("Is not defined!", "attrName");

			if (!reader.MoveToAttribute(attrName))
				return defaultValue;

			string valueStr = reader.Value;
			reader.MoveToElement();
			if (String.IsNullOrEmpty(valueStr))
				return defaultValue;

			try
			{
				// Convert.ToBoolean takes only "True" or "False" in any case, trimmed; "1" or
				// "yes" returns the default.
				return System.Convert.ToBoolean(valueStr);
			}
			catch
			{
				return defaultValue;
			}
		}
		#endregion


		#region public static string ReadXmlElementString(XmlReader reader, string defaultValue)
		/// <summary>
		/// Считывает строковое значение между открывающим и закрывающим тэгом.
		/// </summary>
		/// <param name="reader">Объект, отвечающий за чтение xml.</param>
		/// <param name="defaultValue">Значение по умолчанию.</param>
		/// <returns>Считанная строка</returns>
		/// <exception cref="ArgumentNullException"><paramref name="reader" /> не определен.</exception>
		public static string ReadXmlElementString(XmlReader reader, string defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			try
			{
				// ReadString returns an empty string for an element with no text, so empty and
				// missing both give the default.
				string value = reader.ReadString();
				return (value != null && value.Length > 0) ? value : defaultValue;
			}
			catch (XmlException)
			{
				//Если в считываемом элементе не содержится значения
				return defaultValue;
			}
		}
		#endregion

		#region public static int ReadXmlElementInt32(XmlReader reader, int defaultValue)
		/// <summary>
		/// Считывает значение int между открывающим и закрывающим тэгом.
		/// </summary>
		/// <param name="reader">Объект, отвечающий за чтение xml.</param>
		/// <param name="defaultValue">Значение по умолчанию.</param>
		/// <returns>Считаное значение int.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="reader" /> не определен.</exception>
		public static int ReadXmlElementInt32(XmlReader reader, int defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			try
			{
				string stringValue = reader.ReadString();
				if (String.IsNullOrEmpty(stringValue))
					return defaultValue;

				int value;
				return int.TryParse(stringValue, out value) ? value : defaultValue;
			}
			catch (XmlException)
			{
				//Если в считываемом элементе не содержится значения
				return defaultValue;
			}
		}
		#endregion

		#region public static bool ReadXmlElementBoolean(XmlReader reader, bool defaultValue)
		/// <summary>
		/// Считывает значение bool между открывающим и закрывающим тэгом.
		/// </summary>
		/// <param name="reader">Объект, отвечающий за чтение xml.</param>
		/// <param name="defaultValue">Значение по умолчанию.</param>
		/// <returns>Считаное значение bool.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="reader" /> не определен.</exception>
		public static bool ReadXmlElementBoolean(XmlReader reader, bool defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			try
			{
				string stringValue = reader.ReadString();
				if (String.IsNullOrEmpty(stringValue))
					return defaultValue;

				bool value;
				return bool.TryParse(stringValue, out value) ? value : defaultValue;
			}
			catch (XmlException)
			{
				//Если в считываемом элементе не содержится значения
				return defaultValue;
			}
		}
		#endregion


		#region public static string GetXmlFileEcodingName(string fileVirtualPath)
		/// <summary>
		/// Получает имя кодировки xml-файла.
		/// </summary>
		/// <param name="fileVirtualPath">Виртаульный путь к xml-файлу.</param>
		/// <returns>Имя кодировки.</returns>
		public static string GetXmlFileEcodingName(string fileVirtualPath)
		{
			if (String.IsNullOrEmpty(fileVirtualPath))
				throw new ArgumentException("Is not defined", "fileVirtualPath");

			StringBuilder xmlDeclaration = null;

			// MapPath resolves the virtual path against the application root.
			FileInfo xmlFileInfo = new FileInfo(HostingEnvironment.MapPath(fileVirtualPath));
			if (!xmlFileInfo.Exists)
				throw new InvalidOperationException(String.Format("Could not find file '{0}'", fileVirtualPath));

			//чтение xml-файла
			using (StreamReader sr = new StreamReader(xmlFileInfo.OpenRead(), Encoding.GetEncoding("ISO-8859-1")))
			{
				char[] buffer = new char[128];
				int start = -1;
				int end = -1;
				int length = 0;
				// Reads 128-char chunks only until the end of the declaration is found, not the
				// whole file.
				while (sr.Peek() >= 0 && (start < 0 || end < 0))
				{
					if ((length = sr.Read(buffer, 0, 128)) <= 0)
						break;

					string str = new string(buffer, 0, length);
					if (start < 0)
					{
						start = str.IndexOf("<?xml", StringComparison.Ordinal);
						if (start >= 0)
						{
							// The end is searched in the same chunk; this may find "?>" before
							// start if a processing instruction comes earlier.
							end = str.IndexOf("?>", StringComparison.Ordinal);
							if (end >= 0)
							{
								(xmlDeclaration = new StringBuilder()).Append(str.Substring(start, (end - start + 2)));
							}
							else
							{
								(xmlDeclaration = new StringBuilder()).Append(str.Substring(start));
							}
						}
					}
					else if (end < 0)
					{
						// A declaration split across chunks is joined: the rest up to and
						// including "?>" is added.
						end = str.IndexOf("?>", StringComparison.Ordinal);
						if (end >= 0)
						{
							xmlDeclaration.Append(str.Substring(0, end + 2));
						}
					}
				}
			}

			string valueStr = xmlDeclaration == null ? string.Empty : xmlDeclaration.ToString();
			// No declaration at all is an error, not an empty encoding name.
			if (valueStr.Length == 0)
				throw new InvalidOperationException("Could not found XML document declaration");

			return GetXmlElementAttributeValue(valueStr, "encoding");
		}
		#endregion

		#region internal static string GetXmlElementAttributeValue(string elementText, string attrName)
		/// <summary>
		/// Returns the quoted value after attrName=, e.g. encoding="utf-8" gives utf-8; returns
		/// empty if the form does not match.
		/// </summary>
		internal static string GetXmlElementAttributeValue(string elementText, string attrName)
		{
			if (String.IsNullOrEmpty(elementText) || String.IsNullOrEmpty(attrName))
				return String.Empty;

			// Ordinal-by-culture substring search; the first occurrence is used even inside
			// another name.
			int nameIndex = elementText.IndexOf(attrName);
			if (nameIndex < 0)
				return string.Empty;

			StringBuilder valueBuilder = null;
			int beginStartIndex = -1;
			int beginEndIndex = -1;
			int endIndex = -1;
			for (int i = nameIndex + attrName.Length; i < elementText.Length && endIndex < 0; i++)
			{
				char symbol = elementText[i];
				if (beginEndIndex >= 0)
				{
					// The closing quote must match the opening one, so a value like 'a"b' keeps
					// its double quote.
					if ((symbol == '"' && elementText[beginEndIndex] == '"') ||
						(symbol == '\'' && elementText[beginEndIndex] == '\''))
					{
						endIndex = i;
					}
					else
					{
						(valueBuilder ?? (valueBuilder = new StringBuilder())).Append(symbol);
					}
				}
				else if (beginStartIndex >= 0)
				{
					if (!Char.IsWhiteSpace(symbol))
					{
						if (symbol == '"' || symbol == '\'')
						{
							beginEndIndex = i;
						}
						else
						{
							// Anything other than a quote after '=' aborts and returns empty.
							break;
						}
					}
				}
				else if (!Char.IsWhiteSpace(symbol))
				{
					if (symbol == '=')
					{
						beginStartIndex = i;
					}
					else
					{
						// Non-space text before '=' means this occurrence is not the attribute;
						// the search stops there.
						break;
					}
				}
			}
			// An empty quoted value also returns empty, since no character was appended.
			return valueBuilder != null ? valueBuilder.ToString() : string.Empty;
		}
		#endregion
	}
}
