namespace Nordenex.Components
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Web;
	using System.Web.Compilation;
	using System.Web.Hosting;

	using Nordenex.DataTypes;
	using Nordenex.IO;
	using Nordenex.Services;
	using Nordenex.UI;

	/// <summary>
	/// Finds components and their templates by name, creates component instances, and builds and
	/// maps the friendly URLs of complex components.
	/// </summary>
	public static class BXComponentManager
	{
		private const string ComponentsRoot = "~/nordenex/components/";
		private const string SiteTemplatesRoot = "~/nordenex/templates/";
		private const string DefaultTemplatePage = "template";

		private static readonly Regex placeholderRegex = new Regex("#([A-Za-z0-9_]+)#", RegexOptions.Compiled);

		#region Components

		/// <summary>
		/// Virtual path of the component.ascx of the component "a:b:name", or null for an invalid name.
		/// </summary>
		public static string GetPath(string name)
		{
			string path;
			return BXComponentInfo.TryGetComponentFileVirtualPath(name, out path) ? path : null;
		}

		/// <summary>
		/// Folder of the component with a trailing slash, or null for an invalid name.
		/// </summary>
		public static string GetFolder(string name)
		{
			string path = GetPath(name);
			return path != null ? VirtualPathUtility.GetDirectory(path) : null;
		}

		/// <summary>
		/// Name "a:b:name" of the component whose folder or file the path points at; a path outside
		/// the components folder gives null.
		/// </summary>
		public static string GetName(string virtualPath)
		{
			if (string.IsNullOrEmpty(virtualPath))
				return null;

			string path = VirtualPathUtility.ToAppRelative(virtualPath);
			if (!path.StartsWith(ComponentsRoot, StringComparison.OrdinalIgnoreCase))
				return null;

			path = path.Substring(ComponentsRoot.Length);
			if (path.EndsWith("/" + BXComponentInfo.DefaultComponentFileName, StringComparison.OrdinalIgnoreCase))
				path = path.Substring(0, path.Length - BXComponentInfo.DefaultComponentFileName.Length);
			path = path.Trim('/');

			return path.Length > 0 ? path.Replace('/', ':') : null;
		}

		public static bool Exists(string name)
		{
			string path = GetPath(name);
			return path != null && HostingEnvironment.VirtualPathProvider.FileExists(path);
		}

		/// <summary>
		/// Compiles and creates the component; an unknown component gives null.
		/// </summary>
		public static BXComponent CreateInstance(string name)
		{
			if (!Exists(name))
				return null;
			return BuildManager.CreateInstanceFromVirtualPath(GetPath(name), typeof(BXComponent)) as BXComponent;
		}

		#endregion

		#region Templates

		private static string NameToFolderPath(string name)
		{
			return name.Replace(':', '/');
		}

		/// <summary>
		/// Folders that may hold the templates of a component, in the order they are searched: the
		/// template folder of the parent component, the site template, the default site template,
		/// and the component's own templates folder.
		/// </summary>
		private static List<string> GetTemplateRoots(string name, string siteTemplate, BXComponent parentComponent)
		{
			List<string> roots = new List<string>();
			string folder = NameToFolderPath(name);

			if (parentComponent != null && !string.IsNullOrEmpty(parentComponent.TemplateFolder))
				roots.Add(VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(parentComponent.TemplateFolder), folder)));
			if (!string.IsNullOrEmpty(siteTemplate))
				roots.Add(VirtualPathUtility.AppendTrailingSlash(BXPath.Combine(SiteTemplatesRoot, siteTemplate, "components", folder)));
			if (!string.Equals(siteTemplate, ".default", StringComparison.OrdinalIgnoreCase))
				roots.Add(VirtualPathUtility.AppendTrailingSlash(BXPath.Combine(SiteTemplatesRoot, ".default", "components", folder)));

			string componentFolder = GetFolder(name);
			if (componentFolder != null)
				roots.Add(VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.Combine(componentFolder, "templates")));

			return roots;
		}

		/// <summary>
		/// Virtual path of the page (template.ascx when componentPage is empty) of the named template
		/// in the first folder that holds it; null when none does.
		/// </summary>
		public static string GetTemplatePath(string name, string template, string componentPage, string siteTemplate, BXComponent parentComponent)
		{
			if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(template) || GetPath(name) == null)
				return null;

			string page = (string.IsNullOrEmpty(componentPage) ? DefaultTemplatePage : componentPage) + ".ascx";
			foreach (string root in GetTemplateRoots(name, siteTemplate, parentComponent))
			{
				string path = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.Combine(root, template)), page);
				if (HostingEnvironment.VirtualPathProvider.FileExists(path))
					return path;
			}
			return null;
		}

		/// <summary>
		/// Templates of the component keyed by template name; a name found in several folders is
		/// taken from the first one searched. Templates that fail to compile are left out.
		/// </summary>
		public static BXParamsBag<BXComponentTemplate> GetTemplates(string name, string siteTemplate)
		{
			BXParamsBag<BXComponentTemplate> result = new BXParamsBag<BXComponentTemplate>();
			if (string.IsNullOrEmpty(name) || GetPath(name) == null)
				return result;

			string page = DefaultTemplatePage + ".ascx";
			foreach (string root in GetTemplateRoots(name, siteTemplate, null))
			{
				string physical = HostingEnvironment.MapPath(root);
				if (physical == null || !Directory.Exists(physical))
					continue;

				foreach (string directory in Directory.GetDirectories(physical))
				{
					string templateName = Path.GetFileName(directory);
					if (result.ContainsKey(templateName))
						continue;

					string path = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.Combine(root, templateName)), page);
					if (!HostingEnvironment.VirtualPathProvider.FileExists(path))
						continue;

					try
					{
						BXComponentTemplate template = BuildManager.CreateInstanceFromVirtualPath(path, typeof(BXComponentTemplate)) as BXComponentTemplate;
						if (template != null)
							result.Add(templateName, template);
					}
					catch (Exception e)
					{
						BXLogService.LogAll(new BXLogMessage(e, 0, BXLogMessageType.Error, "BXComponentManager"));
					}
				}
			}
			return result;
		}

		#endregion

		#region Friendly URLs

		/// <summary>
		/// Joins a root folder and a relative template; a template that is already rooted, absolute
		/// or only a query is returned unchanged.
		/// </summary>
		public static string MakeLink(string root, string template)
		{
			if (string.IsNullOrEmpty(root))
				return template ?? string.Empty;
			if (string.IsNullOrEmpty(template))
				return root;
			if (template.StartsWith("~/") || template.StartsWith("/") || template.StartsWith("?") || template.Contains("://"))
				return template;
			return root.TrimEnd('/') + "/" + template;
		}

		public static string MakeLink(string root, string template, BXParamsBag<object> parameters)
		{
			return MakeLink(MakeLink(root, template), parameters);
		}

		public static string MakeLink(string root, string template, object parameter)
		{
			return MakeLink(MakeLink(root, template), parameter);
		}

		public static string MakeLink(string template, BXParamsBag<object> parameters)
		{
			if (parameters == null)
				return template;
			return BXSefUrlUtility.MakeLink(template, parameters);
		}

		/// <summary>
		/// Fills every placeholder of the template with the one value given (a bag of values is
		/// used by name).
		/// </summary>
		public static string MakeLink(string template, object parameter)
		{
			BXParamsBag<object> parameters = parameter as BXParamsBag<object>;
			if (parameters != null)
				return MakeLink(template, parameters);

			string value = parameter != null ? Convert.ToString(parameter) : null;
			return BXSefUrlUtility.MakeLinkDelegate(template, delegate(string name) { return value; });
		}

		/// <summary>
		/// Current request path (or the given URL) relative to the root folder, without query.
		/// </summary>
		private static string GetRelativePath(string rootFolder, string currentUri)
		{
			string path;
			if (!string.IsNullOrEmpty(currentUri))
			{
				int q = currentUri.IndexOf('?');
				path = q >= 0 ? currentUri.Substring(0, q) : currentUri;
				Uri absolute;
				if (Uri.TryCreate(path, UriKind.Absolute, out absolute))
					path = absolute.AbsolutePath;
			}
			else
				path = BXSefUrlManager.CurrentUrl.AbsolutePath;

			path = HttpUtility.UrlDecode(path);
			if (path.StartsWith("/") && HttpRuntime.AppDomainAppVirtualPath != null)
				path = VirtualPathUtility.ToAppRelative(path);

			if (!string.IsNullOrEmpty(rootFolder))
			{
				string root = VirtualPathUtility.AppendTrailingSlash(rootFolder.StartsWith("/") && HttpRuntime.AppDomainAppVirtualPath != null ? VirtualPathUtility.ToAppRelative(rootFolder) : rootFolder);
				if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				{
					if (!string.Equals(path + "/", root, StringComparison.OrdinalIgnoreCase))
						return null;
					return string.Empty;
				}
				return path.Substring(root.Length);
			}
			return path;
		}

		/// <summary>
		/// Matches a path against a template; #NAME# stands for one path segment part. The values
		/// found are put into variables when given.
		/// </summary>
		private static bool Match(string template, string path, BXParamsBag<object> variables)
		{
			if (template == null || path == null)
				return false;

			int q = template.IndexOf('?');
			if (q >= 0)
				template = template.Substring(0, q);

			List<string> names = new List<string>();
			StringBuilder pattern = new StringBuilder("^");
			int last = 0;
			foreach (Match m in placeholderRegex.Matches(template))
			{
				pattern.Append(Regex.Escape(template.Substring(last, m.Index - last)));
				pattern.Append("([^/]+)");
				names.Add(m.Groups[1].Value);
				last = m.Index + m.Length;
			}
			pattern.Append(Regex.Escape(template.Substring(last))).Append('$');

			Match match = Regex.Match(path, pattern.ToString(), RegexOptions.IgnoreCase);
			if (!match.Success)
				return false;

			if (variables != null)
				for (int i = 0; i < names.Count; i++)
					variables[names[i]] = match.Groups[i + 1].Value;
			return true;
		}

		/// <summary>
		/// Code of the first rule whose template matches the current path under the root folder;
		/// defaultCode when none does.
		/// </summary>
		public static string Map(string rootFolder, BXParamsBag<string> mappingRule, string defaultCode)
		{
			return MapVariable(rootFolder, mappingRule, null, defaultCode, null);
		}

		public static string MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule, BXParamsBag<object> variables, string defaultCode)
		{
			return MapVariable(rootFolder, mappingUrlRule, variables, defaultCode, null);
		}

		/// <summary>
		/// Like Map, and also puts the placeholder values of the matching template into variables.
		/// </summary>
		public static string MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule, BXParamsBag<object> variables, string defaultCode, string currentUri)
		{
			if (mappingUrlRule == null)
				return defaultCode;

			string path = GetRelativePath(rootFolder, currentUri);
			if (path == null)
				return defaultCode;

			foreach (KeyValuePair<string, string> rule in mappingUrlRule)
				if (Match(rule.Value ?? string.Empty, path, variables))
					return rule.Key;

			return defaultCode;
		}

		/// <summary>
		/// Puts the placeholder values of the template into variables when the current path matches it.
		/// </summary>
		public static void MapVariable(string sefuTemplate, BXParamsBag<object> variables)
		{
			string path = GetRelativePath(null, null);
			string template = sefuTemplate ?? string.Empty;
			if (template.StartsWith("/") && HttpRuntime.AppDomainAppVirtualPath != null)
				template = VirtualPathUtility.ToAppRelative(template);
			Match(template, path, variables);
		}

		/// <summary>
		/// Puts the placeholder values of the first matching template (full paths) into variables.
		/// </summary>
		public static void MapVariable(BXParamsBag<string> mappingRule, BXParamsBag<object> variables, string currentUri)
		{
			MapVariable(null, mappingRule, variables, null, currentUri);
		}

		#endregion
	}
}
