using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Web;

using Nordenex.DataLayer;
using Nordenex.IO;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex
{
	/// <summary>
	/// A site of the installation; rows are stored in b_Site.
	/// </summary>
	/// <remarks>
	/// Directory is the folder of the site in its public addresses ("" for the root, "en/" and so
	/// on); DocRoot, when set, is the folder where the site's files really lie, so the addresses of
	/// the site are remapped into it. A site with DomainLimited answers only on its domains.
	/// </remarks>
	public class BXSite : BXEntity<BXSite, BXSiteCollection, BXSite.Scheme>
	{
		private const string AllSitesCacheKey = "BXSite.GetAllSitesReadOnly.Sites";
		private const string DomainsCacheKey = "BXSite.GetSiteDomainCollection.Domains";
		private const string TemplatesCacheKey = "BXSite.GetTemplate.Templates";
		private const string CurrentSiteItemKey = "BXSite.Current";
		private const string CurrentTemplateItemKey = "BXSite.CurrentTemplate";
		private const string DefaultTemplate = ".default";
		private const string TemplatesFolder = "~/nordenex/templates/";

		/// <summary>
		/// Characters trimmed from the ends of a domain name before it is compared or used.
		/// </summary>
		public static readonly char[] DomainTrim = new char[] { ' ', '\t', '\r', '\n', '.' };

		public override string ModuleId { get { return "main"; } }
		public override string EntityId { get { return "Site"; } }

		#region Fields

		public string Id
		{
			// The ID and the names are returned through the text encoder, the paths raw.
			get { return TextEncoder.Encode(GetValue<string>("ID")); }
			set { SetValue("ID", value); }
		}

		public string Name
		{
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set { SetValue("Name", value); }
		}

		/// <summary>
		/// Title of the site shown to visitors and in mail.
		/// </summary>
		public string SiteName
		{
			get { return TextEncoder.Encode(GetValue<string>("SiteName")); }
			set { SetValue("SiteName", value); }
		}

		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}

		public bool Default
		{
			get { return GetValue<bool>("Default"); }
			set { SetValue("Default", value); }
		}

		public bool Active
		{
			get { return GetValue<bool>("Active"); }
			set { SetValue("Active", value); }
		}

		public string LanguageId
		{
			get { return GetValue<string>("LanguageId"); }
			set { SetValue("LanguageId", value); }
		}

		public string Culture
		{
			get { return GetValue<string>("Culture"); }
			set { SetValue("Culture", value); }
		}

		public string Directory
		{
			get { return GetValue<string>("Directory"); }
			set { SetValue("Directory", value); }
		}

		public string DocRoot
		{
			get { return GetValue<string>("DocRoot"); }
			set { SetValue("DocRoot", value); }
		}

		public string ServerName
		{
			get { return GetValue<string>("ServerName"); }
			set { SetValue("ServerName", value); }
		}

		public bool DomainLimited
		{
			get { return GetValue<bool>("DomainLimited"); }
			set { SetValue("DomainLimited", value); }
		}

		#endregion

		#region Paths

		/// <summary>
		/// "~/" followed by the folder and a slash; "~/" for an empty folder.
		/// </summary>
		private static string ToFolderVirtualPath(string folder)
		{
			if (folder != null)
				folder = folder.Trim().Replace('\\', '/').TrimStart('~').Trim('/');
			return String.IsNullOrEmpty(folder) ? "~/" : "~/" + folder + "/";
		}

		/// <summary>
		/// The folder of the site in its public addresses, for example "~/en/".
		/// </summary>
		public string UrlVirtualPath
		{
			get { return ToFolderVirtualPath(Directory); }
		}

		/// <summary>
		/// The folder that the addresses of the site are remapped into; "~/" when they are not.
		/// </summary>
		public string RemapVirtualPath
		{
			get { return ToFolderVirtualPath(DocRoot); }
		}

		/// <summary>
		/// The folder where the files of the site lie.
		/// </summary>
		public string DirectoryVirtualPath
		{
			get { return String.IsNullOrEmpty(DocRoot) ? UrlVirtualPath : RemapVirtualPath; }
		}

		public string DirectoryAbsolutePath
		{
			get { return VirtualPathUtility.ToAbsolute(DirectoryVirtualPath); }
		}

		/// <summary>
		/// The public address of a file of the site, e.g. "http://www.example.com/en/news/" for
		/// "~/en/news/". A path in the site's folder is moved to the site's public folder; the host
		/// is the site's ServerName, else the one of requestUri, else none (the address then starts
		/// with the application path).
		/// </summary>
		public string GetAbsoluteUrl(string virtualPath, Uri requestUri)
		{
			string path = virtualPath;
			string directory = DirectoryVirtualPath;
			if (BXPath.StartsWithPath(path, directory) && path.Length >= directory.Length)
				path = UrlVirtualPath + path.Substring(directory.Length);
			string absolute = VirtualPathUtility.ToAbsolute(path);

			string host = !String.IsNullOrEmpty(ServerName) ? ServerName.Trim(DomainTrim) : (requestUri != null ? requestUri.Authority : null);
			if (String.IsNullOrEmpty(host))
				return absolute;
			return (requestUri != null ? requestUri.Scheme : Uri.UriSchemeHttp) + "://" + host + absolute;
		}

		private CultureInfo cultureInfo = null;
		/// <summary>
		/// The culture of the site; an empty or unknown name gives en-US.
		/// </summary>
		public CultureInfo GetCultureInfo()
		{
			string currentCulture = Culture;
			if (cultureInfo == null || !String.Equals(cultureInfo.Name, currentCulture, StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					cultureInfo = new CultureInfo(String.IsNullOrEmpty(currentCulture) ? "en-US" : currentCulture);
				}
				catch (ArgumentException)
				{
					cultureInfo = new CultureInfo("en-US");
				}
			}
			return cultureInfo;
		}

		#endregion

		#region Constructors

		public BXSite()
		{
		}

		#endregion

		#region Saving

		/// <summary>
		/// When this site is the default, the flag is cleared on every other row in the same
		/// transaction, so at most one site stays the default.
		/// </summary>
		private void ResetOtherDefaults(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (!Default)
				return;
			BXSqlCommand command = conn.CreateCommand();
			command.Transaction = trans;
			command.CommandText = "UPDATE b_Site SET [Default] = 0 WHERE ID <> @ID";
			command.AddParameter("@ID", SqlDbType.VarChar, GetValue<string>("ID"));
			command.ExecuteNonQuery();
		}

		protected override void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			ResetOtherDefaults(conn, trans);
		}

		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			ResetOtherDefaults(conn, trans);
		}

		protected override void CreateAfterSuccess()
		{
			ClearCache();
		}

		protected override void UpdateAfterSuccess()
		{
			ClearCache();
		}

		protected override void DeleteAfterSuccess()
		{
			ClearCache();
		}

		/// <summary>
		/// Caches built from the site list are tagged "site:all".
		/// </summary>
		protected override IEnumerable<string> CreateTagsForOperation(BaseOperation operation)
		{
			return IsModifierOperation(operation) ? new string[] { "site:all" } : new string[0];
		}

		protected override string CustomFieldsKey { get { return null; } }

		/// <summary>
		/// Drops the cached lists of sites, domains and template conditions.
		/// </summary>
		internal static void ClearCache()
		{
			BXCacheManager.MemoryCache.Application.Remove(AllSitesCacheKey);
			BXCacheManager.MemoryCache.Application.Remove(DomainsCacheKey);
			BXCacheManager.MemoryCache.Application.Remove(TemplatesCacheKey);
		}

		#endregion

		#region Site lists

		/// <summary>
		/// Every site, active or not, ordered by Sort and ID; read once and kept in the application
		/// cache, so the entries must not be changed.
		/// </summary>
		public static ReadOnlyCollection<BXSite> GetAllSitesReadOnly()
		{
			ReadOnlyCollection<BXSite> sites = BXCacheManager.MemoryCache.Application.Get(AllSitesCacheKey) as ReadOnlyCollection<BXSite>;
			if (sites == null)
			{
				BXSiteCollection list = GetList(
					null,
					new BXOrderBy(new BXOrderByPair(Fields.Sort, BXOrderByDirection.Asc), new BXOrderByPair(Fields.ID, BXOrderByDirection.Asc)));
				sites = list.AsReadOnly();
				BXCacheManager.MemoryCache.Application.Insert(AllSitesCacheKey, sites);
			}
			return sites;
		}

		/// <summary>
		/// Every domain of every site, kept in the application cache.
		/// </summary>
		public static BXSiteDomainCollection GetSiteDomainCollection()
		{
			BXSiteDomainCollection domains = BXCacheManager.MemoryCache.Application.Get(DomainsCacheKey) as BXSiteDomainCollection;
			if (domains == null)
			{
				domains = BXSiteDomain.GetList(null, null, null, null, BXTextEncoder.EmptyTextEncoder);
				BXCacheManager.MemoryCache.Application.Insert(DomainsCacheKey, domains);
			}
			return domains;
		}

		/// <summary>
		/// The default site, or the first active site when none is marked as default.
		/// </summary>
		public static BXSite DefaultSite
		{
			get
			{
				BXSite firstActive = null;
				foreach (BXSite site in GetAllSitesReadOnly())
				{
					if (site.Default)
						return site;
					if (firstActive == null && site.Active)
						firstActive = site;
				}
				return firstActive;
			}
		}

		/// <summary>
		/// The active sites whose files hold the path, the one with the deepest folder first.
		/// </summary>
		public static List<BXSite> GetSitesForPath(string path)
		{
			path = ToAppRelativePath(path);
			List<BXSite> result = new List<BXSite>();
			foreach (BXSite site in GetAllSitesReadOnly())
				if (site.Active && BXPath.StartsWithPath(path, site.DirectoryVirtualPath))
					result.Add(site);
			// A stable sort, so sites of the same depth keep the order of Sort.
			List<BXSite> sorted = new List<BXSite>(result.Count);
			foreach (BXSite site in result)
			{
				int i = 0;
				while (i < sorted.Count && sorted[i].DirectoryVirtualPath.Length >= site.DirectoryVirtualPath.Length)
					i++;
				sorted.Insert(i, site);
			}
			return sorted;
		}

		#endregion

		#region Resolving

		private static string ToAppRelativePath(string path)
		{
			if (String.IsNullOrEmpty(path))
				return "~/";
			if (path.StartsWith("~"))
				return path.Replace('\\', '/');
			return BXPath.ToVirtualRelativePath(path);
		}

		private static bool IsSiteDomain(BXSite site, string host)
		{
			if (String.IsNullOrEmpty(host))
				return false;
			host = host.Trim(DomainTrim);
			string siteId = site.GetValue<string>("ID");
			if (!String.IsNullOrEmpty(site.ServerName) && String.Equals(site.ServerName.Trim(DomainTrim), host, StringComparison.OrdinalIgnoreCase))
				return true;
			foreach (BXSiteDomain domain in GetSiteDomainCollection())
				if (String.Equals(domain.SiteId, siteId, StringComparison.OrdinalIgnoreCase)
					&& domain.Domain != null
					&& String.Equals(domain.Domain.Trim(DomainTrim), host, StringComparison.OrdinalIgnoreCase))
					return true;
			return false;
		}

		/// <summary>
		/// Finds the active site that serves the path on the host. A site bound to the host by its
		/// domains wins over one that answers on every host; among those the deepest folder wins,
		/// then the lower Sort. The path may be a public address or a path in the site's files.
		/// With no match, the default site is returned when returnDefault is set, otherwise null.
		/// </summary>
		public static BXSite ResolveSite(string host, string virtualPath, bool returnDefault)
		{
			string path = ToAppRelativePath(virtualPath);
			BXSite result = null;
			int resultRank = -1;
			foreach (BXSite site in GetAllSitesReadOnly())
			{
				if (!site.Active)
					continue;
				bool onDomain = IsSiteDomain(site, host);
				if (site.DomainLimited && !onDomain)
					continue;

				int depth;
				if (BXPath.StartsWithPath(path, site.UrlVirtualPath))
					depth = site.UrlVirtualPath.Length;
				else if (BXPath.StartsWithPath(path, site.DirectoryVirtualPath))
					depth = site.DirectoryVirtualPath.Length;
				else
					continue;

				int rank = (onDomain ? 100000 : 0) + depth;
				if (rank > resultRank)
				{
					result = site;
					resultRank = rank;
				}
			}
			return (result == null && returnDefault) ? DefaultSite : result;
		}

		public static BXSite GetCurrentSite(string path, string host)
		{
			return ResolveSite(host, path, true);
		}

		public static BXSite GetCurrentSite(Uri uri)
		{
			return ResolveSite(uri.Host, VirtualPathUtility.ToAppRelative(HttpUtility.UrlDecode(uri.AbsolutePath)), true);
		}

		public static BXSite GetCurrentSite(HttpContext context)
		{
			return GetCurrentSite(context.Request.Url);
		}

		/// <summary>
		/// The site of the current request, found once per request; the default site outside a
		/// request.
		/// </summary>
		public static BXSite Current
		{
			get
			{
				HttpContext context = HttpContext.Current;
				if (context == null)
					return DefaultSite;
				BXSite site = context.Items[CurrentSiteItemKey] as BXSite;
				if (site == null)
				{
					site = GetCurrentSite(context);
					context.Items[CurrentSiteItemKey] = site;
				}
				return site;
			}
		}

		#endregion

		#region Templates

		/// <summary>
		/// Virtual path of the master page of a template.
		/// </summary>
		public static string GetTemplatePath(string template)
		{
			return TemplatesFolder + template + "/template.master";
		}

		/// <summary>
		/// Names of the template folders.
		/// </summary>
		public static string[] GetTemplateList()
		{
			string folder = BXPath.MapPath(TemplatesFolder);
			if (!System.IO.Directory.Exists(folder))
				return new string[0];
			List<string> result = new List<string>();
			foreach (string dir in System.IO.Directory.GetDirectories(folder))
				result.Add(Path.GetFileName(dir));
			result.Sort(StringComparer.OrdinalIgnoreCase);
			return result.ToArray();
		}

		private static BXTemplateConditionCollection GetTemplateConditions()
		{
			BXTemplateConditionCollection conditions = BXCacheManager.MemoryCache.Application.Get(TemplatesCacheKey) as BXTemplateConditionCollection;
			if (conditions == null)
			{
				conditions = BXTemplateCondition.GetList(
					null,
					new BXOrderBy(
						new BXOrderByPair(BXTemplateCondition.Fields.Sort, BXOrderByDirection.Asc),
						new BXOrderByPair(BXTemplateCondition.Fields.ConditionPresense, BXOrderByDirection.Asc)),
					null,
					null,
					BXTextEncoder.EmptyTextEncoder);
				BXCacheManager.MemoryCache.Application.Insert(TemplatesCacheKey, conditions);
			}
			return conditions;
		}

		private static string[] SplitCondition(string condition, params char[] separators)
		{
			List<string> result = new List<string>();
			foreach (string item in condition.Split(separators))
				if (item.Trim().Length > 0)
					result.Add(item.Trim());
			return result.ToArray();
		}

		/// <summary>
		/// An empty condition always holds. FileOrFolder: a list of pages or folders (comma,
		/// semicolon or line separated) that holds the path; Group: a list of roles of the current
		/// user; Time: "from;to", either end may be empty; Url: query parameters "name=value&amp;..."
		/// that all appear in the request.
		/// </summary>
		private static bool IsConditionMet(BXTemplateCondition condition, string path, HttpContext context)
		{
			string value = condition.Condition;
			if (String.IsNullOrEmpty(value) || value.Trim().Length == 0)
				return true;

			switch ((ConditionType)condition.ConditionType)
			{
				case ConditionType.FileOrFolder:
					foreach (string item in SplitCondition(value, ',', ';', '\r', '\n'))
						if (BXPath.StartsWithPath(path, ToAppRelativePath(item.StartsWith("/") ? "~" + item : item)))
							return true;
					return false;

				case ConditionType.Group:
					if (context == null || context.User == null)
						return false;
					foreach (string role in SplitCondition(value, ','))
						if (context.User.IsInRole(role))
							return true;
					return false;

				case ConditionType.Time:
					string[] range = value.Split(';');
					DateTime now = DateTime.Now;
					DateTime from, to;
					if (range[0].Trim().Length > 0 && DateTime.TryParse(range[0].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out from) && now < from)
						return false;
					if (range.Length > 1 && range[1].Trim().Length > 0 && DateTime.TryParse(range[1].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out to) && now > to)
						return false;
					return true;

				case ConditionType.Url:
					if (context == null)
						return false;
					NameValueCollection expected = HttpUtility.ParseQueryString(value.TrimStart('?'));
					foreach (string key in expected.AllKeys)
						if (!String.Equals(context.Request.QueryString[key], expected[key], StringComparison.Ordinal))
							return false;
					return true;

				default:
					return true;
			}
		}

		/// <summary>
		/// The template of the first condition of the site that holds for the path; ".default" when
		/// none holds.
		/// </summary>
		public static string GetTemplate(string path, BXSite site, HttpContext context)
		{
			if (site == null)
				return DefaultTemplate;
			string siteId = site.GetValue<string>("ID");
			string appRelativePath = ToAppRelativePath(path);
			foreach (BXTemplateCondition condition in GetTemplateConditions())
			{
				if (!String.Equals(condition.SiteId, siteId, StringComparison.OrdinalIgnoreCase))
					continue;
				if (IsConditionMet(condition, appRelativePath, context))
					return String.IsNullOrEmpty(condition.Template) ? DefaultTemplate : condition.Template;
			}
			return DefaultTemplate;
		}

		public static string GetTemplate(string path, string host, HttpContext context)
		{
			return GetTemplate(path, GetCurrentSite(path, host), context);
		}

		/// <summary>
		/// The template of the current request, chosen once per request.
		/// </summary>
		public static string CurrentTemplate
		{
			get
			{
				HttpContext context = HttpContext.Current;
				if (context == null)
					return GetTemplate("~/", DefaultSite, null);
				string template = context.Items[CurrentTemplateItemKey] as string;
				if (template == null)
				{
					template = GetTemplate(VirtualPathUtility.ToAppRelative(HttpUtility.UrlDecode(context.Request.Url.AbsolutePath)), Current, context);
					context.Items[CurrentTemplateItemKey] = template;
				}
				return template;
			}
		}

		#endregion

		#region Scheme

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_Site", "st");

				AddField("ID", new BXTableField("ID", SqlDbType.VarChar, 50, false, true, false));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
				AddField("SiteName", new BXTableField("SiteName", SqlDbType.NVarChar, 255, true));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 100));
				// The column name is bracketed because Default is a reserved word in SQL.
				AddField("Default", new BXTableField("[Default]", SqlDbType.Bit, false, false));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
				AddField("LanguageId", new BXTableField("LanguageId", SqlDbType.Char, 2, false));
				AddField("Culture", new BXTableField("Culture", SqlDbType.VarChar, 50, true));
				AddField("Directory", new BXTableField("Directory", SqlDbType.NVarChar, 255, false, string.Empty));
				AddField("DocRoot", new BXTableField("DocRoot", SqlDbType.NVarChar, 255, false, string.Empty));
				AddField("ServerName", new BXTableField("ServerName", SqlDbType.NVarChar, 255, false, string.Empty));
				AddField("DomainLimited", new BXTableField("DomainLimited", SqlDbType.Bit, false, false));
				AddField("Language", new BXSchemeField("Language", typeof(BXLanguage),
					new BXSchemeFieldBase.BXAssignField(SelectField("LanguageId"), "ID", "stl", false)));
			}

			public BXSchemeFieldBase ID { get { return GetField("ID"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase SiteName { get { return GetField("SiteName"); } }
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			public BXSchemeFieldBase Directory { get { return GetField("Directory"); } }
			public BXLanguage.Scheme Language { get { return (BXLanguage.Scheme)((BXSchemeField)GetField("Language")).Scheme; } }
		}

		#endregion
	}
}
