using System;
using System.Web;
using Nordenex.Components;
using Nordenex.Services;

namespace Nordenex.UI
{
	/// <summary>
	/// Calculates the values of dynamic expressions "&lt;%$ Prefix: expression %&gt;" outside of a
	/// page, with the same expression builders the pages use (Options, Request, Parameters,
	/// Results). Options are read for SiteId.
	/// </summary>
	public class BXDynamicExpressionCalculator
	{
		private string siteId = string.Empty;

		public string SiteId
		{
			get { return this.siteId; }
			set { this.siteId = value ?? string.Empty; }
		}

		/// <summary>
		/// The value of the expression, or the text itself when it is no expression; null when
		/// the expression cannot be calculated.
		/// </summary>
		public string Calculate(string text)
		{
			string prefixText;
			string expressionText;
			if (!BXDynamicExpressionHelper.ParseExpressionText(text, false, out prefixText, out expressionText))
				return text;

			string result;
			return this.CalculateExpression(prefixText, expressionText, out result) ? result : null;
		}

		/// <summary>
		/// Returns false (and a null result) for a prefix that cannot be calculated here.
		/// </summary>
		public bool CalculateExpression(string prefixText, string expressionText, out string result)
		{
			result = null;
			switch ((prefixText ?? string.Empty).ToLowerInvariant())
			{
				case "options":
					result = BXOptionsExpressionBuilder.GetOptionValue(expressionText, this.siteId);
					return true;
				case "request":
					result = HttpContext.Current != null ? BXRequestExpressionBuilder.GetRequestValue(expressionText) : string.Empty;
					return true;
				case "parameters":
					result = BXParamExpressionBuilder.GetParameter(expressionText);
					return true;
				case "results":
					result = Convert.ToString(BXResultExpressionBuilder.GetResult(expressionText));
					return true;
				default:
					return false;
			}
		}
	}
}
