/*
 * Resolves option-setting references written in markup expressions. GetCodeExpression emits a call
 * to GetOptionValue with the raw expression text, so parsing and lookup happen each time the
 * generated code runs, for the site current at that moment. GetOptionValue splits the text with
 * ParseInput and ParseAdds into entity, name, optional format, type and default. It then reads the
 * option through BXOptionManager as a string, int or bool, and applies the format if one was
 * given.
 */
using System;
using System.CodeDom;
using System.Globalization;
using System.Web.Compilation;
using System.Web.UI;
using Nordenex;
using Nordenex.Configuration;
using Nordenex.Services.Text;

namespace Nordenex.Services
{
	/// <summary>
	/// Построитель выражений для получения значений параметров настроек.
	/// </summary>
	public class BXOptionsExpressionBuilder: System.Web.Compilation.ExpressionBuilder
	{
		/// <summary>
		/// Разделение исходной строки на элементы.
		/// </summary>
		/// <param name="input">Исходная строка.</param>
		/// <param name="entity">Сущность.</param>
		/// <param name="name">Имя.</param>
		/// <param name="type">Тип.</param>
		/// <param name="defaultValue">Значение по умолчанию.</param>
		/// <param name="format">Формат.</param>
		private static void ParseInput
			(
				string input,
				out string entity,
				out string name,
				out string type,
				out string defaultValue,
				out string format
			)
		{
			// Defaults are type string, no default value and no format. Input without a colon
			// leaves entity empty, which makes GetOptionValue return an empty string.
			entity = "";
			name = "";
			type = "string";
			defaultValue = null;
			format = "";

			int nStart = 0;

			int nTo;
			// Text before the first colon is the entity. A trailing colon, as in "main:", stops
			// parsing with the name still empty.
			int nDelimiterIndex = input.IndexOf(':');
			if (nDelimiterIndex >= 0)
			{
				nStart = 0;
				nTo = nDelimiterIndex;
				BXStringUtility.TrimIndex(input, ref nStart, ref nTo);
				if (nTo > 0)
				{
					entity = input.Substring(nStart, nTo);
				}

				if (nDelimiterIndex + 1 == input.Length)
				{
					return;
				}

				nStart = nDelimiterIndex + 1;
			}

			// A second colon separates the name from a format. The text up to the next comma is
			// the format, and the rest goes to ParseAdds as type and default:
			// "main:Title:[{0}],int,3" gives name Title, format [{0}], type int and default 3.
			// With no comma after it, everything after the colon is the format.
			nDelimiterIndex = input.IndexOf(':', nStart);
			if (nDelimiterIndex >= 0)
			{
				nTo = nDelimiterIndex - nStart;
				BXStringUtility.TrimIndex(input, ref nStart, ref nTo);
				if (nTo > 0)
				{
					name = input.Substring(nStart, nTo);
				}

				nStart = nDelimiterIndex + 1;
				if (input.IndexOf(',', nStart) < 0)
				{
					nTo = input.Length - nStart;
					BXStringUtility.TrimIndex(input, ref nStart, ref nTo);
					format = input.Substring(nStart, nTo);
					return;
				}

				ParseAdds(input, nStart, out format, out type, out defaultValue);
				return;
			}

			// Without a second colon, the remainder is name[,type[,default]]: "main:Count,int,5"
			// gives name Count, type int and default 5.
			ParseAdds(input, nStart, out name, out type, out defaultValue);
		}

		/// <summary>
		/// Разделение исходной строки на парамерты.
		/// </summary>
		/// <param name="input">Исходная строка.</param>
		/// <param name="start">Начало отсчета.</param>
		/// <param name="name">Имя.</param>
		/// <param name="type">Тип.</param>
		/// <param name="defaultValue">Значение по умолчанию.</param>
		private static void ParseAdds
			(
				string input,
				int start,
				out string name,
				out string type,
				out string defaultValue
			)
		{
			// Splits at no more than two commas, so any further comma stays inside the default
			// value. An empty type segment keeps type as string.
			type = "string";
			defaultValue = null;

			int nTo;
			int nDelimiterIndex = input.IndexOf(',', start);
			if (nDelimiterIndex < 0)
			{
				nTo = input.Length - start;
				BXStringUtility.TrimIndex(input, ref start, ref nTo);
				name = input.Substring(start, nTo);
				return;
			}

			nTo = nDelimiterIndex - start;
			BXStringUtility.TrimIndex(input, ref start, ref nTo);
			name = input.Substring(start, nTo);

			if (nDelimiterIndex + 1 == input.Length)
			{
				return;
			}

			int nDelimiter2Index = input.IndexOf(',', nDelimiterIndex + 1);
			if (nDelimiter2Index < 0)
			{
				start = nDelimiterIndex + 1;
				nTo = input.Length - start;
				BXStringUtility.TrimIndex(input, ref start, ref nTo);
				if (nTo > 0)
				{
					type = input.Substring(start, nTo);
				}
				return;
			}

			start = nDelimiterIndex + 1;
			nTo = nDelimiter2Index - start;
			BXStringUtility.TrimIndex(input, ref start, ref nTo);
			if (nTo > 0)
			{
				type = input.Substring(start, nTo);
			}

			if (nDelimiter2Index + 1 == input.Length)
			{
				return;
			}

			start = nDelimiter2Index + 1;
			nTo = input.Length - start;
			BXStringUtility.TrimIndex(input, ref start, ref nTo);
			if (nTo > 0)
			{
				defaultValue = input.Substring(start, nTo);
			}
		}

		/// <summary>
		/// Получить значение параметра настроек для текущего сайта.
		/// </summary>
		/// <param name="input">Исходная строка.</param>		
		public static string GetOptionValue(string input)
		{
			string siteId = "";
			BXSite currentSite = BXSite.Current;
			if (currentSite != null)
			{
				// With no current site, the site ID stays empty.
				siteId = currentSite.TextEncoder.Decode(currentSite.Id);
			}

			return GetOptionValue(input, siteId);
		}

		/// <summary>
		/// Получить значение параметра настроек.
		/// </summary>
		/// <param name="input">Исходная строка.</param>
		/// <param name="siteId">Идентификатор сайта.</param>
		public static string GetOptionValue(string input, string siteId)
		{
			if (string.IsNullOrEmpty(input))
			{
				return "";
			}

			string entity;
			string name;
			string type;
			string defaultValue;
			string format;
			ParseInput(input, out entity, out name, out type, out defaultValue,
				out format);

			string rValue = "";
			// Both entity and name are required; otherwise the result is empty and no format is
			// applied.
			if (string.IsNullOrEmpty(entity) || string.IsNullOrEmpty(name))
			{
				return rValue;
			}

			if (string.Equals(type, "string", StringComparison.OrdinalIgnoreCase))
			{
				// The site-specific value is tried first. When it is null, the lookup is repeated
				// without a site ID.
				rValue = BXOptionManager.GetOptionString(entity, name, defaultValue, siteId);

				if (rValue == null)
				{
					rValue = BXOptionManager.GetOptionString(entity, name, defaultValue);
				}
			}
			else if (string.Equals(type, "int", StringComparison.OrdinalIgnoreCase))
			{
				int iVal;
				// A missing or unparsable default becomes 0 here and false for bool, because
				// TryParse leaves the type's default value.
				int.TryParse(defaultValue, out iVal);
				rValue = BXOptionManager.GetOptionInt(entity, name, iVal, siteId).ToString(CultureInfo.InvariantCulture);
			}
			else if (string.Equals(type, "bool", StringComparison.OrdinalIgnoreCase))
			{
				bool bVal;
				bool.TryParse(defaultValue, out bVal);
				rValue = BXOptionManager.GetOption<bool>(entity, name, bVal, siteId).ToString(CultureInfo.InvariantCulture);
			}

			// A type other than string, int or bool leaves the value empty, but the format is
			// still applied. string.Format puts the value at {0}.
			if (!BXStringUtility.IsNullOrTrimEmpty(format))
			{
				return string.Format(format, rValue);
			}

			return rValue;
		}

		/// <summary>
		/// Получить выражения кода.
		/// </summary>
		/// <param name="entry">Запись.</param>
		/// <param name="parsedData">Обработанные дата.</param>
		/// <param name="context">Контекст.</param>
		public override CodeExpression GetCodeExpression(BoundPropertyEntry entry, object parsedData, ExpressionBuilderContext context)
		{
			// The generated code casts to string a static GetOptionValue call on this builder's
			// runtime type, passing the expression text as a literal.
			return new CodeCastExpression
			(
				typeof(string),
				new CodeMethodInvokeExpression
				(
					new CodeTypeReferenceExpression(this.GetType()),
					"GetOptionValue",
					new CodePrimitiveExpression(entry.Expression)
				)
			);
		}
	}
}
