using System;
using System.Text;
using System.Text.RegularExpressions;

using Nordenex.DataTypes;

namespace Nordenex.Services
{
	/// <summary>
	/// Builds links from templates of friendly URLs such as "~/catalog/#SECTION_ID#/#ELEMENT_ID#.aspx".
	/// </summary>
	public static class BXSefUrlUtility
	{
		private static readonly Regex placeholderRegex = new Regex("#([A-Za-z0-9_]+)#", RegexOptions.Compiled);

		/// <summary>
		/// Replaces every #NAME# of the template with the escaped value of the parameter NAME (case
		/// is ignored; a missing parameter gives an empty string). Names listed in exceptions are
		/// left in the template as they are.
		/// </summary>
		public static string MakeLink(string template, BXParamsBag<object> parameters, params string[] exceptions)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			return MakeLinkDelegate(template, delegate(string name)
			{
				object value;
				return parameters.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : null;
			}, exceptions);
		}

		/// <summary>
		/// Same as <see cref="MakeLink"/>, the values coming from valueResolver.
		/// </summary>
		public static string MakeLinkDelegate(string template, Converter<string, string> valueResolver, params string[] exceptions)
		{
			if (string.IsNullOrEmpty(template))
				return template;
			if (valueResolver == null)
				throw new ArgumentNullException("valueResolver");

			return placeholderRegex.Replace(template, delegate(Match match)
			{
				string name = match.Groups[1].Value;
				if (exceptions != null && Array.Exists(exceptions, delegate(string e) { return string.Equals(e, name, StringComparison.OrdinalIgnoreCase); }))
					return match.Value;

				string value = valueResolver(name);
				return string.IsNullOrEmpty(value) ? string.Empty : Uri.EscapeDataString(value);
			});
		}
	}
}
