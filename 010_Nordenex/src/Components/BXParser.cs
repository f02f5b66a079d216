namespace Nordenex.Components
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Web;

	using Nordenex.DataTypes;
	using Nordenex.IO;

	/// <summary>
	/// Reads the markup of .aspx/.ascx/.master files: directives, registered tag prefixes, server
	/// controls and content placeholders.
	/// </summary>
	public static class BXParser
	{
		private static readonly Regex commentRegex = new Regex(@"<%--.*?--%>", RegexOptions.Singleline | RegexOptions.Compiled);
		private static readonly Regex directiveRegex = new Regex(@"<%@\s*(?<name>\w+)(?<attrs>.*?)%>", RegexOptions.Singleline | RegexOptions.Compiled);
		private static readonly Regex attributeRegex = new Regex(@"(?<name>[\w@][\w\-:.@]*)\s*=\s*(?:""(?<value>[^""]*)""|'(?<value>[^']*)'|(?<value>[^\s""'>/]+))", RegexOptions.Singleline | RegexOptions.Compiled);
		private static readonly Regex serverTagRegex = new Regex(@"<(?<prefix>[\w\-]+):(?<name>[\w\-.]+)(?<attrs>(?:\s+[^>]*?)?)(?<close>/?)>", RegexOptions.Singleline | RegexOptions.Compiled);
		private static readonly Regex runatRegex = new Regex(@"\brunat\s*=\s*[""']?server[""']?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static readonly Regex titleRegex = new Regex(@"<title[^>]*>(?<title>.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
		private static readonly Regex metaRegex = new Regex(@"<meta(?<attrs>\s[^>]*?)/?>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

		#region Attributes and directives

		/// <summary>
		/// Attributes of a tag or directive, values HTML-decoded; later duplicates win.
		/// </summary>
		private static BXParamsBag<string> ParseAttributes(string text)
		{
			BXParamsBag<string> result = new BXParamsBag<string>();
			if (string.IsNullOrEmpty(text))
				return result;

			foreach (Match m in attributeRegex.Matches(text))
				result[m.Groups["name"].Value] = HttpUtility.HtmlDecode(m.Groups["value"].Value);
			return result;
		}

		private static string RemoveComments(string content)
		{
			return string.IsNullOrEmpty(content) ? string.Empty : commentRegex.Replace(content, string.Empty);
		}

		/// <summary>
		/// Attributes of the first directive of the given kind ("Page", "Control", "Master"); an
		/// empty bag when there is none.
		/// </summary>
		public static BXParamsBag<string> ParseSpecifiedHeader(string directive, string content)
		{
			foreach (Match m in directiveRegex.Matches(RemoveComments(content)))
				if (string.Equals(m.Groups["name"].Value, directive, StringComparison.OrdinalIgnoreCase))
					return ParseAttributes(m.Groups["attrs"].Value);
			return new BXParamsBag<string>();
		}

		/// <summary>
		/// Title of the page: the Title attribute of the Page directive, else the text of the title tag.
		/// </summary>
		public static string ParsePageTitle(string content)
		{
			string title;
			if (ParseSpecifiedHeader(PageDirective.Page.ToString(), content).TryGetValue("Title", out title) && !string.IsNullOrEmpty(title))
				return title;

			Match m = titleRegex.Match(RemoveComments(content));
			return m.Success ? HttpUtility.HtmlDecode(m.Groups["title"].Value.Trim()) : string.Empty;
		}

		/// <summary>
		/// Keywords of the page (page properties such as "keywords" and "description"), keyed by
		/// name: the name/content pairs of its meta tags, and the MetaKeywords and MetaDescription
		/// attributes of the Page directive for the names those tags leave out.
		/// </summary>
		public static BXParamsBag<string> ParsePageKeywords(string content)
		{
			BXParamsBag<string> keywords = new BXParamsBag<string>();

			foreach (Match m in metaRegex.Matches(RemoveComments(content)))
			{
				BXParamsBag<string> attrs = ParseAttributes(m.Groups["attrs"].Value);
				string name;
				if (attrs.TryGetValue("name", out name) && !string.IsNullOrEmpty(name))
					keywords[name] = attrs.GetString("content") ?? string.Empty;
			}

			BXParamsBag<string> header = ParseSpecifiedHeader(PageDirective.Page.ToString(), content);
			string value;
			if (!keywords.ContainsKey("keywords") && header.TryGetValue("MetaKeywords", out value))
				keywords["keywords"] = value;
			if (!keywords.ContainsKey("description") && header.TryGetValue("MetaDescription", out value))
				keywords["description"] = value;

			return keywords;
		}

		/// <summary>
		/// Name of the class that the compiled source file defines: the ClassName of its directive,
		/// else the name ASP.NET generates from the path.
		/// </summary>
		public static string GetClass(string src)
		{
			string path = VirtualPathUtility.ToAppRelative(src);
			string content = File.ReadAllText(BXPath.MapPath(path));

			foreach (string directive in new string[] { "Control", "Page", "Master" })
			{
				string className;
				if (ParseSpecifiedHeader(directive, content).TryGetValue("ClassName", out className) && !string.IsNullOrEmpty(className))
					return className.IndexOf('.') >= 0 ? className : "ASP." + className;
			}

			StringBuilder sb = new StringBuilder("ASP.");
			foreach (char c in path.Substring(2))
				sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
			return sb.ToString();
		}

		#endregion

		#region Content placeholders

		private static List<string> ParseTagAttributeValues(string content, string tagName, string attribute)
		{
			List<string> result = new List<string>();
			foreach (Match m in serverTagRegex.Matches(RemoveComments(content)))
			{
				if (!string.Equals(m.Groups["prefix"].Value, "asp", StringComparison.OrdinalIgnoreCase)
					|| !string.Equals(m.Groups["name"].Value, tagName, StringComparison.OrdinalIgnoreCase))
					continue;

				string value;
				if (ParseAttributes(m.Groups["attrs"].Value).TryGetValue(attribute, out value) && !string.IsNullOrEmpty(value) && !result.Contains(value))
					result.Add(value);
			}
			return result;
		}

		/// <summary>
		/// Ids of the ContentPlaceHolder controls of a master page, in order.
		/// </summary>
		public static List<string> ParseContentPlaceHolders(string content)
		{
			return ParseTagAttributeValues(content, "ContentPlaceHolder", "ID");
		}

		/// <summary>
		/// Placeholder ids that the Content controls of a page fill, in order.
		/// </summary>
		public static List<string> ParseContentPlaceHoldersID(string content)
		{
			return ParseTagAttributeValues(content, "Content", "ContentPlaceHolderID");
		}

		#endregion

		#region Page

		public static BXPageProxy ParsePage(string path, ComponentUnserializationMode mode)
		{
			return ParseContent(path, File.ReadAllText(BXPath.MapPath(path)), mode);
		}

		/// <summary>
		/// Builds the page model: registered tag prefixes become dependencies, and every server
		/// control with an id becomes a component proxy holding its markup.
		/// </summary>
		public static BXPageProxy ParseContent(string path, string content, ComponentUnserializationMode mode)
		{
			BXPageProxy page = new BXPageProxy(path ?? string.Empty);
			page.InnerHtml = content ?? string.Empty;
			page.CompUnserMode = mode;

			string text = RemoveComments(content);

			foreach (Match m in directiveRegex.Matches(text))
			{
				if (!string.Equals(m.Groups["name"].Value, "Register", StringComparison.OrdinalIgnoreCase))
					continue;

				BXParamsBag<string> attrs = ParseAttributes(m.Groups["attrs"].Value);
				BXPageDependency dependency = new BXPageDependency(
					attrs.GetString("TagName"),
					attrs.GetString("TagPrefix"),
					attrs.GetString("Src"),
					attrs.GetString("Assembly"),
					attrs.GetString("Namespace"));
				if (dependency.IsValid())
					page.Dependencies.Add(dependency);
			}

			int position = 0;
			while (position < text.Length)
			{
				Match m = serverTagRegex.Match(text, position);
				if (!m.Success)
					break;

				position = m.Index + m.Length;
				string attrsText = m.Groups["attrs"].Value;
				if (!runatRegex.IsMatch(attrsText))
					continue;

				string prefix = m.Groups["prefix"].Value;
				string name = m.Groups["name"].Value;
				BXParamsBag<string> attrs = ParseAttributes(attrsText);

				BXComponentProxy proxy = new BXComponentProxy(prefix, name, null);
				foreach (KeyValuePair<string, string> attr in attrs)
				{
					if (string.Equals(attr.Key, "ID", StringComparison.OrdinalIgnoreCase))
						proxy.Id = attr.Value;
					else if (!string.Equals(attr.Key, "runat", StringComparison.OrdinalIgnoreCase))
						proxy.Attributes[attr.Key] = attr.Value;
				}

				int end = position;
				if (m.Groups["close"].Value.Length == 0)
				{
					string closing = "</" + prefix + ":" + name;
					int closeIndex = text.IndexOf(closing, position, StringComparison.OrdinalIgnoreCase);
					if (closeIndex >= 0)
					{
						int closeEnd = text.IndexOf('>', closeIndex);
						if (closeEnd >= 0)
						{
							proxy.innerContent = text.Substring(position, closeIndex - position);
							end = closeEnd + 1;
						}
					}
				}

				proxy.InnerHtml = text.Substring(m.Index, end - m.Index);
				page.AddComponentProxy(proxy);
			}

			return page;
		}

		#endregion
	}
}
