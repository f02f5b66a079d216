/*
 * Builds and parses ASP.NET dynamic expressions of the form "<%$ prefix:expression %>", and can
 * HTML-encode or HTML-decode both parts.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;

namespace Nordenex.UI
{
	public static class BXDynamicExpressionHelper
	{
		private static readonly Regex _rxAspDynamicExpressionFull =
			new Regex(@"^<%\s*\$\s*(?<prefix>\w+)\s*\:\s*(?<expression>[^\r\n]+?)\s*%>$", (RegexOptions.CultureInvariant | RegexOptions.Compiled));

		public static string GetExpressionText(string prefixText, string expressionText, bool encode)
		{
			if (String.IsNullOrEmpty(prefixText))
				throw new ArgumentNullException("prefixText");

			if (String.IsNullOrEmpty(expressionText))
				throw new ArgumentNullException("expressionText");

			if (String.IsNullOrEmpty(prefixText) || String.IsNullOrEmpty(expressionText))
				return String.Empty;

			// With encode set, both parts are HTML-encoded before formatting; for example, prefix
			// "R" and expression "a<b" give "<%$ R:a&lt;b %>".
			return String.Format("<%$ {0}:{1} %>" // formatting
				, encode ? HttpUtility.HtmlEncode(prefixText) : prefixText // prefix text
				, encode ? HttpUtility.HtmlEncode(expressionText) : expressionText // expression text
				);
		}

		public static bool ParseExpressionText(string text, bool decode, out string prefixText, out string expressionText)
		{
			var expression = !String.IsNullOrEmpty(text) ? text.Trim() : String.Empty;
			// A cheap check on the trimmed text skips the regex for strings that cannot match; on
			// either failure the method returns false with both outputs empty.
			if (String.IsNullOrEmpty(expression) || !expression.StartsWith("<%") || !expression.EndsWith("%>"))
			{
				prefixText = String.Empty;
				expressionText = String.Empty;

				return false;
			}

			var match = _rxAspDynamicExpressionFull.Match(expression);
			if (!match.Success)
			{
				prefixText = String.Empty;
				expressionText = String.Empty;

				return false;
			}

			prefixText = match.Groups["prefix"].Value;
			expressionText = match.Groups["expression"].Value;

			// Decoding happens after matching, so the regex sees the encoded text.
			if (decode)
			{
				prefixText = HttpUtility.HtmlDecode(prefixText);
				expressionText = HttpUtility.HtmlDecode(expressionText);
			}

			return true;
		}

		public static bool IsExpression(string text)
		{
			// получить выражение, если нет выражения - вернуть false
			var expression = !String.IsNullOrEmpty(text) ? text.Trim() : String.Empty;
			// The same test as ParseExpressionText, without extracting the parts.
			if (String.IsNullOrEmpty(expression) || !expression.StartsWith("<%") || !expression.EndsWith("%>"))
				return false;

			return _rxAspDynamicExpressionFull.IsMatch(expression);
		}
	}
}
