using System;
using System.Globalization;
using System.Text;
using System.Web;

namespace Nordenex
{
	/// <summary>
	/// Shows the values of a custom property as encoded text joined by the separator; types
	/// whose values read otherwise override FormatValue or ValueToHtml.
	/// </summary>
	public class BXCustomTypeTextPublicView : BXCustomTypePublicView
	{
		public override string GetHtml(string separatorHtml)
		{
			StringBuilder html = new StringBuilder();
			foreach (object value in Property.Values)
			{
				string valueHtml = value == null ? null : ValueToHtml(value);
				if (String.IsNullOrEmpty(valueHtml))
					continue;
				if (html.Length > 0)
					html.Append(separatorHtml ?? ", ");
				html.Append(valueHtml);
			}
			return html.ToString();
		}

		protected virtual string ValueToHtml(object value)
		{
			return HttpUtility.HtmlEncode(FormatValue(value));
		}

		protected virtual string FormatValue(object value)
		{
			return Convert.ToString(value, CultureInfo.CurrentCulture);
		}
	}
}
