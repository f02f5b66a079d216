/*
 * Runs a marketplace module search against the update server. BXMarketplaceQuery holds the filters
 * and sort choice. Execute reads the updater configuration, gets a configured POST request from
 * BuildRequest, and writes a form-encoded body with installation details, installed module
 * versions and any set filters. It then parses the XML reply, and BuildResult maps its elements
 * into the three lists of BXMarketplaceQueryResult. Everything is synchronous, and network or XML
 * errors propagate to the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Xml;
using System.Linq;
using System.Web;
using System.Security.Permissions;
using System.Collections.Generic;
using System.Security.Principal;
using System.Security.Policy;
using System.Globalization;
using Nordenex.Services.Text;
using SiteUpdater;

namespace Nordenex.Services.Marketplace
{
	public class BXMarketplaceQuery
	{
		public string ModuleId { get; set; }
		public int Category { get; set; }
		public int Type { get; set; }
		public string Title { get; set; }

		public BXMarketplaceQueryOrderBy OrderBy { get; set; }
		public bool OrderByAsc { get; set; }

		/// <summary>
		/// Targets the configured update URL plus a fixed script path. Caching is disabled, and the
		/// body is declared form-encoded. When UseProxy is set, a proxy with the configured
		/// credentials is attached, and a malformed ProxyAddress makes the Uri constructor throw.
		/// </summary>
		HttpWebRequest BuildRequest()
		{
			BXUpdaterConfig updaterConfig = BXSiteUpdater.GetConfig();
			HttpWebRequest request = WebRequest.Create(updaterConfig.UpdateUrl + "/nordenex/updates_partners.net/net_updater_search.php") as HttpWebRequest;
			System.Net.Cache.RequestCachePolicy noCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
		    request.CachePolicy = noCachePolicy;
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			if (updaterConfig.UseProxy)
			{
				WebProxy proxy = new WebProxy();
				proxy.Address = new Uri(updaterConfig.ProxyAddress);
				proxy.Credentials = new NetworkCredential(updaterConfig.ProxyUsername, updaterConfig.ProxyPassword);
				request.Proxy = proxy;
			}
			return request;
		}

		/// <summary>
		/// Drops MODULE elements whose ID is blank or holds characters invalid in file names, then
		/// trims and lowercases the ID, so " Foo.Bar " becomes "foo.bar". Unparsable sizes become 0
		/// and unparsable dates become DateTime.MinValue. Categories and types skip blank IDs, and
		/// a non-numeric ID becomes 0.
		/// </summary>
		BXMarketplaceQueryResult BuildResult(XmlDocument doc)
		{
			BXMarketplaceQueryResult result = new BXMarketplaceQueryResult();
			XmlElement root = doc.DocumentElement;

			result.Modules.AddRange(root.SelectNodes("MODULE").Cast<XmlElement>()
				.Where(e => !(BXStringUtility.IsNullOrTrimEmpty(e.GetAttribute("ID")) || e.GetAttribute("ID").IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
				.Select(e =>
				{
					int result2;
					DateTime date;
					return new BXMarketplaceModule()
					{
						Id = e.GetAttribute("ID").Trim().ToLowerInvariant(),
						Title = e.GetAttribute("NAME"),
						Description = e.GetAttribute("DESCRIPTION"),
						ImageUrl = e.GetAttribute("IMAGE"),
						ImageWidth = int.TryParse(e.GetAttribute("IMAGE_WIDTH"), out result2) ? result2 : 0,
						ImageHeight = int.TryParse(e.GetAttribute("IMAGE_HEIGHT"), out result2) ? result2 : 0,
						Partner = e.GetAttribute("PARTNER"),
						CreateDate = DateTime.TryParseExact(e.GetAttribute("DATE_CREATE"), @"dd\.MM\.yyyy HH\:mm\:sss", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date) ? date : DateTime.MinValue,
						UpdateDate = DateTime.TryParseExact(e.GetAttribute("DATE_UPDATE"), @"dd\.MM\.yyyy HH\:mm\:sss", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date) ? date : DateTime.MinValue,
						Category = e.GetAttribute("CATEGORY"),
						Type = e.GetAttribute("TYPE")
					};
				}));

			result.Categories.AddRange(root.SelectNodes("MODULES_CATEGORIES/CATEGORY").Cast<XmlElement>()
				.Where(e => !BXStringUtility.IsNullOrTrimEmpty(e.GetAttribute("ID")))
				.Select(e =>
				{
					int result2;
					return new BXMarketplaceModuleCategory()
					{
						Id = int.TryParse(e.GetAttribute("ID"), out result2) ? result2 : 0,
						Title = e.GetAttribute("NAME")
					};
				}));

			result.Types.AddRange(root.SelectNodes("MODULES_TYPES/TYPE").Cast<XmlElement>()
				.Where(e => !BXStringUtility.IsNullOrTrimEmpty(e.GetAttribute("ID")))
				.Select(e =>
				{
					int result2;
					return new BXMarketplaceModuleType()
					{
						Id = int.TryParse(e.GetAttribute("ID"), out result2) ? result2 : 0,
						Title = e.GetAttribute("NAME")
					};
				}));

			return result;
		}

		public BXMarketplaceQueryResult Execute()
		{
			BXUpdaterConfig updaterConfig = BXSiteUpdater.GetConfig();
			HttpWebRequest request = BuildRequest();

			StringBuilder requestString = new StringBuilder();
			requestString.Append("utf=Y");
			requestString.Append("&CANGZIP=N");
			requestString.Append("&SUPD_DBS=MSSQL");
			requestString.Append("&XE=N");
			requestString.Append("&lang=");
			requestString.Append(HttpUtility.UrlEncode(updaterConfig.Language));
			requestString.Append("&stable=");
			requestString.Append(updaterConfig.StableVersionsOnly ? "Y" : "N");
			requestString.Append("&LICENSE_KEY=");
			requestString.Append(updaterConfig.KeyMD5);
			requestString.Append("&SUPD_STS=");
			requestString.Append(BXSite.GetAllSitesReadOnly().Count);
			requestString.Append("&SUPD_URS=1");
			requestString.Append("&TYPENC=F");
			requestString.Append("&instm=");
			// Builds the instm value as key,version pairs joined by ';'. The first flag suppresses
			// the separator before the first pair.
			bool first = true;
			foreach (var info in BXUpdaterModuleManager.GetCurrentVersions())
			{
				if (!first)
				{
					requestString.Append(";");
				}
				else
				{
					first = false;
				}
				requestString.Append(HttpUtility.HtmlEncode(info.Key));
				requestString.Append(",");
				requestString.Append(info.Value.ToString(3));
			}

			// Each filter is sent only when set, so empty strings and zero or negative numbers are
			// left out. The title alone is URL-encoded with the windows-1251 code page; the other
			// values use UrlEncode's default encoding.
			if (!String.IsNullOrEmpty(ModuleId))
			{
				requestString.Append("&search_module_id=");
				requestString.Append(HttpUtility.UrlEncode(ModuleId));
			}
			if (!String.IsNullOrEmpty(Title))
			{
				requestString.Append("&search_module=");
				requestString.Append(HttpUtility.UrlEncode(Title, Encoding.GetEncoding("windows-1251")));
			}
			if (Category > 0)
			{
				requestString.Append("&search_category=");
				requestString.Append(Category);
			}
			if (Type > 0)
			{
				requestString.Append("&search_type=");
				requestString.Append(Type);
			}
			// Sort fields are sent only when ResolveOrder knows the option. With no match,
			// OrderByAsc is not sent.
			string orderBy = ResolveOrder(OrderBy);
			if (orderBy != null)
			{
				requestString.Append("&search_order_by=");
				requestString.Append(orderBy);
				requestString.Append(OrderByAsc ? "&search_order=ASC" : "&search_order=DESC");
			}

			// ContentLength must be set before GetRequestStream is opened; the body is encoded as
			// ASCII bytes.
			byte[] requestData = (new ASCIIEncoding()).GetBytes(requestString.ToString());
			request.ContentLength = requestData.Length;
			using (Stream streamOut = request.GetRequestStream())
			{
				streamOut.Write(requestData, 0, requestData.Length);
			}

			// The response is disposed once loaded, and BuildResult works on the in-memory
			// document.
			using (var response = request.GetResponse())
			using (Stream streamIn = response.GetResponseStream())
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(streamIn);
				return BuildResult(doc);
			}
		}

		/// <summary>
		/// Maps the query's OrderBy to the server's field name. Any other value gives null, meaning
		/// no sort is requested.
		/// </summary>
		private string ResolveOrder(BXMarketplaceQueryOrderBy orderBy)
		{
			switch (OrderBy)
			{
				case BXMarketplaceQueryOrderBy.Id: return "CODE";
				case BXMarketplaceQueryOrderBy.Title: return "NAME";
				case BXMarketplaceQueryOrderBy.CreateDate: return "DATE_CREATE";
				case BXMarketplaceQueryOrderBy.UpdateDate: return "DATE_UPDATE";
			}
			return null;
		}
	}

	/// <summary>
	/// The three lists are created empty and are never null. Their references cannot be replaced,
	/// but callers can change their contents.
	/// </summary>
	public class BXMarketplaceQueryResult
	{
		private List<BXMarketplaceModule> modules = new List<BXMarketplaceModule>();
		private List<BXMarketplaceModuleType> types = new List<BXMarketplaceModuleType>();
		private List<BXMarketplaceModuleCategory> categories = new List<BXMarketplaceModuleCategory>();

		public List<BXMarketplaceModule> Modules { get { return modules; } }
		public List<BXMarketplaceModuleType> Types { get { return types; } }
		public List<BXMarketplaceModuleCategory> Categories { get { return categories; } }
	}
}
