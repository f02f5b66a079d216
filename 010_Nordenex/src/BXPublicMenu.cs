using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Xml;

using Nordenex;
using Nordenex.Configuration;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;

using Nordenex.IO;

namespace Nordenex
{
	/// <summary>
	/// Класс, который используется API для работы с меню сайта.
	/// </summary>
	[BXMessageReceiverAttribute]
	public class BXPublicMenu
	{
		/// <summary>
		/// Guards creation of the singleton and the changes made to the cache and settings
		/// dictionaries. Most readers check a dictionary without it first and repeat the check
		/// after taking it, so two threads do not load or add the same entry twice.
		/// </summary>
		private static object syncLock = new object();
		/// <summary>
		/// Orders handler results, parsed .menu files and the items written by Save.
		/// </summary>
		private static BXPublicMenuItemSortComparer itemSortComparer = new BXPublicMenuItemSortComparer(); 
		/// <summary>
		/// The single instance returned by Menu; it stays null until the first access.
		/// </summary>
		private static BXPublicMenu menu = null;
		/// <summary>
		/// Number of URI entries one site and menu type may hold before ClearOldRecords trims them.
		/// One field serves all pairs: after any trim it becomes the count of kept-forever entries
		/// plus 500, and RefreshSettings sets it back to the default of 1000.
		/// </summary>
		private int maxNumberOfRecords = DefaultMaxNumberOfRecords;

		#region WebApplicationUrlComparer

		/// <summary>
		/// Key comparer for the URI cache, the handler result dictionaries and the visited-link
		/// sets of tree building. Both Compare and GetHashCode reduce a URL to its path under the
		/// application root, without "~/", a trailing Default.aspx or a trailing slash, plus its
		/// query pairs sorted ordinally, so equality and the hash agree on which spellings are one
		/// key.
		/// </summary>
		private class WebApplicationUrlComparer : StringComparer
		{
		    /// <summary>
		    /// Serializes access to the hash-code dictionary kept in the ASP.NET cache, which all
		    /// request threads share.
		    /// </summary>
		    private static object _hashCodeCacheLock = new object();

			/// <summary>
			/// Nulls sort before any string, and two nulls end at the reference check. Otherwise
			/// the reduced paths are compared ignoring case, and only when those tie are the sorted
			/// query strings compared case-sensitively. With the application at "/",
			/// "news/Default.aspx?b=2&amp;a=1" and "/news/?a=1&amp;b=2" both reduce to path "news"
			/// and query "?a=1&amp;b=2", so the result is 0.
			/// </summary>
			public override int Compare(string x, string y)
			{
				{
					if (object.ReferenceEquals(x, y))
                        return 0;

					if (x == null)
						return -1;

					if (y == null)
						return 1;

					string xpath, xquery;
					GetPathAndQueryParts(x, out xpath, out xquery);

					string ypath, yquery;
					GetPathAndQueryParts(y, out ypath, out yquery);
					
					// compare path (ignore the trailing default page path)
					xpath = GetRawPath(xpath);
					ypath = GetRawPath(ypath);

					int compare = string.Compare(xpath, ypath, StringComparison.InvariantCultureIgnoreCase);
					if (compare != 0)
						return compare;

					// compare query strings (sort each query expression by the expression itself)
					string xUniformQuery = string.IsNullOrEmpty(xquery) ? string.Empty : GetUniformedQueryString(xquery);
					string yUniformQuery = string.IsNullOrEmpty(yquery) ? string.Empty : GetUniformedQueryString(yquery);

					// Culture-aware but case-sensitive, so "?A=1" and "?a=1" remain different keys
					// even though their paths would match ignoring case.
					compare = string.Compare(xUniformQuery, yUniformQuery, StringComparison.InvariantCulture);
					return compare;
				}
			}


			/// <summary>
			/// Equality of comparers goes by type alone: any instance of this comparer equals any
			/// other, in line with the constant hash below.
			/// </summary>
			public override bool Equals(object obj)
			{
				WebApplicationUrlComparer another = obj as WebApplicationUrlComparer;
				if (another == null)
					return false;

				return true;
			}


			/// <summary>
			/// Defined through Compare, so two URLs are equal exactly when the ordering puts them
			/// at the same place; GetHashCode(string) applies the same reduction, so equal keys
			/// hash alike.
			/// </summary>
			public override bool Equals(string x, string y)
			{
				return (Compare(x, y) == 0);
			}


			/// <summary>
			/// A fixed value built from the hash of a constant string, so every instance reports
			/// the same hash, matching Equals(object).
			/// </summary>
			public override int GetHashCode()
			{
				int a = "WebApplicationUrlComparer".GetHashCode();
				return (-1 ^ a);
			}

			/// <summary>
			/// Returns false without looking when the string is null or empty, and also when the
			/// ASP.NET cache holds no dictionary under the fixed key, for example before the first
			/// put or after the cache dropped it. The read is locked because PutGetHashCodeInCache
			/// writes the same dictionary. HttpContext.Current is dereferenced, so a current
			/// request context is required.
			/// </summary>
			private static bool TryGetHashCodeFromCache(string obj, ref int code)
            {
                if (string.IsNullOrEmpty(obj))
                    return false;

                // Keys are the raw strings passed in, not their reduced form, so "news" and
                // "news/" get separate entries that hold the same hash.
                string CACHEKEY = "BXWebAppUrlCmp$Cache";
                Dictionary<string, int> cache =
                    HttpContext.Current.Cache[CACHEKEY] as Dictionary<string, int>;

                if (cache == null)
                    return false;

                lock (_hashCodeCacheLock)
                {
                    return cache.TryGetValue(obj, out code);
                }
            }

            /// <summary>
            /// Adds or overwrites one hash under the lock. When no dictionary is cached yet, a new
            /// one is created with this first entry and stored with Cache.Insert, which replaces
            /// anything already under the key.
            /// </summary>
            private static void PutGetHashCodeInCache(string obj, int code)
            {
                if (string.IsNullOrEmpty(obj))
                    return;

                lock (_hashCodeCacheLock)
                {
                    string CACHEKEY = "BXWebAppUrlCmp$Cache";
                    Dictionary<string, int> cache =
                        HttpContext.Current.Cache[CACHEKEY] as Dictionary<string, int>;

                    if (cache != null)
                    {
                        cache[obj] = code;
                    }
                    else
                    {
                        cache = new Dictionary<string, int>();
                        cache[obj] = code;
						HttpContext.Current.Cache.Insert(CACHEKEY, cache);
                    }
                }
            }

			/// <summary>
			/// A null string throws ArgumentNullException. The cache is read once without the lock
			/// and again inside it, because another thread may have stored the value in between;
			/// the lock is reentrant, so the inner call's own locking does not block. The hash is
			/// taken from the reduced path plus the sorted query, lower-cased. For example,
			/// "news/Default.aspx?b=2&amp;a=1" hashes the string "news?a=1&amp;b=2".
			/// </summary>
			public override int GetHashCode(string obj)
			{
				if (obj == null)
					throw new ArgumentNullException("obj");

                int code = 0;
                if (TryGetHashCodeFromCache(obj, ref code))
                    return code;

                lock (_hashCodeCacheLock)
                {
                    if (TryGetHashCodeFromCache(obj, ref code))
                        return code;

                    // get virtual paths for url
                    string path, query;
                    GetPathAndQueryParts(obj, out path, out query);

                    // compare path (ignore the trailing default page path)
                    path = GetRawPath(path);

                    // compare query strings (sort each query expression by the expression itself)
                    string querystring = string.IsNullOrEmpty(query) ? string.Empty : GetUniformedQueryString(query);

                    // Lower-casing also folds the case of the query, which Compare keeps. Keys
                    // that Compare calls equal therefore still hash alike, and keys that differ
                    // only in query case simply share a hash.
                    string all = string.IsNullOrEmpty(querystring) ? path : path + querystring;
                    code = all.ToLowerInvariant().GetHashCode();

                    PutGetHashCodeInCache(obj, code);
				}

                return code;
			}


			/// <summary>
			/// Turns a URL into an absolute virtual path under the application root and splits off
			/// the query. Null or empty gives two empty parts, and "~" or "~/" gives the
			/// application path. "~/x" becomes the application path plus "x" and returns before the
			/// '?' split below with the query left empty. Any other form starting with "~" throws
			/// ArgumentException.
			/// </summary>
			public static void GetPathAndQueryParts(string uri, out string path, out string query)
			{
				// normalize, all relative urls will be here with "~"
				if (string.IsNullOrEmpty(uri))
				{
					path = string.Empty;
					query = string.Empty;
					return;
				}

				if (uri.StartsWith("~", StringComparison.Ordinal))
				{
					if (string.Equals(uri, "~/") || string.Equals(uri, "~"))
					{
						path = HttpRuntime.AppDomainAppVirtualPath;
						query = string.Empty;
						return;
					}

					// if a virtual path isn't valid, it is considered to be unhandled
					if (!uri.StartsWith("~/", StringComparison.Ordinal))
						throw new ArgumentException(string.Format("'{0}' is not valid virtual path!", uri));

					string appPath = VirtualPathUtility.AppendTrailingSlash(HttpRuntime.AppDomainAppVirtualPath);

					// convert relative to absolute
					path = appPath + uri.Substring(2);
					query = string.Empty;
					return;
				}
				else
				{
					// Leading "./" and "../" segments are dropped one after another rather than
					// resolved. Then one leading slash is removed and the application path is
					// prepended, so with the application at "/shop", "../news/?p=2" becomes
					// "/shop/news/?p=2".
					while (uri.StartsWith("./", StringComparison.Ordinal) || uri.StartsWith("../", StringComparison.Ordinal))
						uri = uri.Substring(uri.StartsWith("../") ? 3 : 2);

				    if (uri.StartsWith("/", StringComparison.Ordinal))
						uri = uri.Substring(1);

					string appPath = VirtualPathUtility.AppendTrailingSlash(HttpRuntime.AppDomainAppVirtualPath);
					uri = appPath + uri;
				}

				// Splits at the first '?', which is itself dropped: "/shop/news/?p=2" gives path
				// "/shop/news/" and query "p=2". Without a '?' the whole string is the path and
				// the query is empty.
				int queryStringStartIndex = uri.IndexOf('?');
				if (queryStringStartIndex > 0)
				{
					path = uri.Substring(0, queryStringStartIndex);
					query = uri.Substring(queryStringStartIndex + 1);
				}
				else if (queryStringStartIndex == 0)
				{
					path = string.Empty;
					query = uri;
				}
				else
				{
					path = uri;
					query = string.Empty;
				}
			}


			/// <summary>
			/// Reduces an absolute or app-relative virtual path to the app-relative form without
			/// "~/". It then cuts at the first case-insensitive "Default.aspx", wherever that
			/// occurs, and drops one trailing slash. With the application at "/",
			/// "/news/Default.aspx" goes to "~/news/Default.aspx", "news/Default.aspx", "news/" and
			/// finally "news"; the root "/" reduces to an empty string.
			/// </summary>
			private static string GetRawPath(string virtualPath)
			{
				if (string.IsNullOrEmpty(virtualPath))
				{
					return string.Empty;
				}

				try
				{
					// convert to relative path with no "/" at start and
					// cut long path string so to get only corrent part of it
					string expression = !VirtualPathUtility.IsAppRelative(virtualPath) ?
						VirtualPathUtility.ToAppRelative(virtualPath) : virtualPath;

					// make expression
					expression = (expression.Length > 1) ? expression.Substring(2) : string.Empty;
					if (string.IsNullOrEmpty(expression))
					{
						return expression;
					}

					int index = expression.IndexOf("Default.aspx", StringComparison.OrdinalIgnoreCase);
					if (index >= 0)
					{
						expression = expression.Substring(0, index);
					}

					if (string.IsNullOrEmpty(expression))
					{
						return expression;
					}

					if (expression.EndsWith("/", StringComparison.Ordinal))
					{
						expression = expression.Substring(0, expression.Length - 1);
					}

					return expression;
				}
				catch (Exception)
				{
					// If VirtualPathUtility throws, the input comes back unchanged and is compared
					// in that form.
					return virtualPath;
				}
			}


			/// <summary>
			/// Performs only the first step of GetRawPath: with the application at "/",
			/// "/news/Default.aspx" gives "news/Default.aspx". Null or empty gives empty, and a
			/// VirtualPathUtility exception returns the input unchanged.
			/// </summary>
			public static string RemoveApplicationPath(string virtualPath)
			{
				if (string.IsNullOrEmpty(virtualPath))
				{
					return string.Empty;
				}

				try
				{
					// convert to relative path with no "/" at start
					virtualPath = !VirtualPathUtility.IsAppRelative(virtualPath) ?
						VirtualPathUtility.ToAppRelative(virtualPath) : virtualPath;

					return (virtualPath.Length > 1) ? virtualPath.Substring(2) : string.Empty;
				}
				catch (Exception)
				{
					return virtualPath;
				}
			}


			/// <summary>
			/// Cuts at the first case-insensitive "Default.aspx" and keeps what comes before it, so
			/// "news/default.aspx?x=1" becomes "news/". A path without it comes back unchanged, and
			/// null or empty becomes empty.
			/// </summary>
			public static string RemoveDefault(string virtualPath)
			{
				if (string.IsNullOrEmpty(virtualPath))
				{
					return string.Empty;
				}

				// remove default page
				string defaultPageRawValue = "Default.aspx";

				int index = virtualPath.IndexOf(defaultPageRawValue, StringComparison.OrdinalIgnoreCase);
				if (index < 0)
				{
					return virtualPath;
				}
				else
				{
					return virtualPath.Substring(0, index);
				}
			}


			/// <summary>
			/// Removes one trailing slash only, so "news//" becomes "news/"; null or empty becomes
			/// empty.
			/// </summary>
			public static string RemoveTrailingSlash(string virtualPath)
			{
				if (string.IsNullOrEmpty(virtualPath))
				{
					return string.Empty;
				}

				// remove last "/" in path
				if (!virtualPath.EndsWith("/", StringComparison.Ordinal))
				{
					return virtualPath;
				}

				return virtualPath.Substring(0, virtualPath.Length - 1);
			}


			/// <summary>
			/// Builds a canonical query string: leading spaces, tabs and '?' are trimmed, the
			/// '&amp;'-separated pairs are sorted ordinally, and they are joined again behind a
			/// single '?'. "?b=2&amp;a=1" becomes "?a=1&amp;b=2". Empty pairs survive and sort
			/// first, so "a=1&amp;&amp;b=2" becomes "?&amp;a=1&amp;b=2". Null, empty or fully
			/// trimmed input gives an empty string.
			/// </summary>
			public static string GetUniformedQueryString(string query)
			{
				if (!string.IsNullOrEmpty(query))
				{
					query = query.TrimStart(' ', '\t', '?');
				}
				int queryLength = string.IsNullOrEmpty(query) ? 0 : query.Length;
				if (queryLength == 0)
					return string.Empty;

				string[] keyvals = query.Split('&');
				var numKeyVals = (keyvals != null) ? keyvals.Length : 0;
				if (numKeyVals == 0)
					return string.Empty;

				// Ordinal sorting is case-sensitive and puts upper-case letters first, so "B=1"
				// sorts before "a=1".
				Array.Sort(keyvals, delegate(string x, string y)
				{
					return string.Compare(x, y, StringComparison.Ordinal);
				});

				var sb = new StringBuilder();
				for (int k = 0; k < numKeyVals; k++)
				{
					sb.Append((sb.Length > 0) ? '&' : '?'); // start
					sb.Append(keyvals[k]);
				}

				return sb.ToString();
			}
		}
		#endregion

		#region UriInfo
		/// <summary>
		/// Innermost cache level, mapping a site-relative URI to its cached entry; the URL comparer
		/// lets equivalent spellings find the same entry.
		/// </summary>
		private class UriInfo : Dictionary<string, BXUriItemCollection>
		{
			public UriInfo()
				: base(_menuItemComparer)
			{ }
		}
		#endregion

		#region MenuTypeInfo
		/// <summary>
		/// Middle cache level, mapping a menu type to its URI table, with menu types matched
		/// ignoring case.
		/// </summary>
		private class MenuTypeInfo : Dictionary<string, UriInfo>
		{
			public MenuTypeInfo()
				: base(StringComparer.OrdinalIgnoreCase)
			{ }
		}
		#endregion
		#region SiteInfo
		/// <summary>
		/// Outer cache level, mapping a site id, ignoring case, to the menu types loaded for that
		/// site.
		/// </summary>
		private class SiteInfo : Dictionary<string, MenuTypeInfo>
		{
			public SiteInfo()
				: base(StringComparer.OrdinalIgnoreCase)
			{ }
		}
		#endregion
		#region SiteMapInfo;
		/// <summary>
		/// Built site-map trees per site id; each value is a one-item collection holding the root
		/// item.
		/// </summary>
		private class SiteMapInfo : Dictionary<string, BXPublicMenuItemCollection>
		{
			public SiteMapInfo()
				: base(StringComparer.OrdinalIgnoreCase)
			{ }
		}
		#endregion
		#region BXUriItemCollection

		/// <summary>
		/// One cached URI entry. A null ItemCollection records that no menu was found for the URI,
		/// and lookups then go to ParentLevelUri or the parent folder instead of loading again.
		/// </summary>
		private class BXUriItemCollection
		{
			public BXPublicMenuItemCollection ItemCollection;
			/// <summary>
			/// Last use time for normal lookups, which ClearOldRecords uses to drop the oldest
			/// entries. Null marks an entry reached while building a site map or menu tree;
			/// ClearOldRecords never removes such an entry, and ClearSiteMap gives it a time again.
			/// </summary>
			public DateTime? RequestDate = null;
			/// <summary>
			/// When false, a lookup of this URI with a query string may reuse this entry, which is
			/// stored under the query-less path.
			/// </summary>
			public bool VaryByQuery;
			/// <summary>
			/// Site-relative URI whose menu is used when ItemCollection is null; it takes
			/// precedence over the parent-folder fallback.
			/// </summary>
			public string ParentLevelUri;

			public BXUriItemCollection(BXPublicMenuItemCollection itemCollection, bool varyByQuery, string parentLevelUri)
			{
				this.ItemCollection = itemCollection;
				this.VaryByQuery = varyByQuery;
				this.ParentLevelUri = parentLevelUri;
			}
			public BXUriItemCollection(BXPublicMenuItemCollection itemCollection, bool varyByQuery, string parentLevelUri, DateTime? requestDate)
				: this(itemCollection, varyByQuery, parentLevelUri)
			{
				RequestDate = requestDate;
			}
		}

		/// <summary>
		/// Объект, переносящий информацию из группы handler'ов.
		/// </summary>
		public class BXLoadMenuCommandParameter
		{
			/// <summary>
			/// Флаг, указывающий на то, что меню построено с учетом параметров запроса.
			/// </summary>
			public bool VaryByQuery;
			/// <summary>
			/// Коллекция элементов меню.
			/// </summary>
			public IEnumerable<BXPublicMenuItem> ItemList;
			/// <summary>
			/// Ссылка, указывающая на страницу верхнего уровня.
			/// </summary>
			public string ParentLevelUri;

			/// <summary>
			/// Конструктор.
			/// </summary>
			/// <param name="itemList">Коллекция элементов меню.</param>
			/// <param name="varyByQuery">Флаг, указывающий на то, что меню построено с учетом параметров запроса.</param>
			/// <param name="parentLevelUri">Ссылка, указывающая на страницу верхнего уровня.</param>
			public BXLoadMenuCommandParameter(IEnumerable<BXPublicMenuItem> itemList, bool varyByQuery, string parentLevelUri)
			{
				this.ItemList = itemList;
				this.VaryByQuery = varyByQuery;
				// LoadMenuItemCollectionFromEvent later rewrites ParentLevelUri on this same
				// object into the site-relative form it uses as a key.
				this.ParentLevelUri = parentLevelUri;
			}
		}
		#endregion


		#region Public methods
		/// <summary>
		/// Статическое поле, инициализурующееся экземпляром текущего класса.
		/// </summary>
		public static BXPublicMenu Menu
		{
			get
			{
				// Double-checked creation under syncLock. The constructor runs RefreshSettings, so
				// the first access loads every active site and its menu types.
				if (menu == null)
				{
					object lockObject = syncLock;
					lock (lockObject)
					{
						if (menu == null)
						{
							menu = new BXPublicMenu();
						}
					}
				}
				return menu;
			}
		}

		/// <summary>
		/// Метод задает количество уровней, на которое строится меню. Уровени считаются иерархически относительно страницы, указанной в адресе.
		/// </summary>
		/// <param name="siteId">Сайт.</param>
		/// <param name="numberOfLevels">Количество уровней.</param>
		public void SetSiteMapNumberOfLevels(string siteId, int numberOfLevels)
		{
			// Validates the site against the lists RefreshSettings built, turns a negative count
			// into 0 and stores the value. GetSiteMapInternal treats 0 as no depth limit, and a
			// count of 2 stops after the second level below the root.
			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			if (numberOfLevels < 0)
			{		//как значение по умолчанию поставим 0
				numberOfLevels = 0;
			}

			// Changing the stored value for a known site clears its cached site map, so the next
			// GetSiteMap rebuilds it with the new depth; setting the same value again keeps the
			// map.
			if (this.siteMapNumberOfLevels.ContainsKey(siteId))
			{
				lock (syncLock)
				{
					if (this.siteMapNumberOfLevels[siteId] != numberOfLevels)
					{
						ClearSiteMap(siteId);
					}
					this.siteMapNumberOfLevels[siteId] = numberOfLevels;
				}
			}
			else
			{
				lock (syncLock)
				{
					// Checked again inside the lock because another thread may have added the site
					// in between, and Dictionary.Add would throw on the duplicate key.
					if (!this.siteMapNumberOfLevels.ContainsKey(siteId))
					{
						this.siteMapNumberOfLevels.Add(siteId, numberOfLevels);
					}
				}
			}
		}

		/// <summary>
		/// Метод возвращает количество уровней, на которое строится меню. Уровени считаются иерархически относительно страницы, указанной в адресе.
		/// </summary>
		/// <param name="siteId">Сайт.</param>
		/// <returns></returns>
		public int GetSiteMapNumberOfLevels(string siteId)
		{
			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			// A site with no explicit setting reports 0, which means unlimited depth.
			if (siteMapNumberOfLevels.ContainsKey(siteId))
				return siteMapNumberOfLevels[siteId];
			else
				return 0;	//default is 0
		}

		/// <summary>
		/// Метод задает типы меню, которые будут объединены при построении общей карты сайта.
		/// </summary>
		/// <param name="siteId">Сайт.</param>
		/// <param name="menuType">Список типом меню.</param>
		public void SetSiteMapMenuTypes(string siteId, params string[] menuType)
		{
			// Requires an active, known site and at least one menu type. Each type must be among
			// the site's registered ones, or ArgumentOutOfRangeException is thrown before anything
			// is stored.
			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			// An empty array is rejected with ArgumentNullException, just like a null one.
			if (menuType == null || menuType.Length < 1)
			{
				throw new ArgumentNullException("menuTypes");
			}

			// List.Contains compares with case, so a type name must match its registered spelling
			// exactly, although site ids are matched ignoring case.
			foreach (string currentMenuType in menuType)
			{
				if (!systemMenuTypes[siteId].Contains(currentMenuType))
				{
					throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
				}
			}

			if (siteMapMenuTypes.ContainsKey(siteId))
			{
				lock (syncLock)
				{
					if (siteMapMenuTypes[siteId] != null)
					{
						bool wereSameItems = true;
						if (siteMapMenuTypes[siteId].Length != menuType.Length)
						{
							wereSameItems = false;
						}
						if (wereSameItems)
						{
							for (int i = 0; i < siteMapMenuTypes[siteId].Length; i++)
							{
								if (!((string)siteMapMenuTypes[siteId][i]).Equals(menuType[i], StringComparison.OrdinalIgnoreCase))
								{
									wereSameItems = false;
									break;
								}
							}
						}
						if (wereSameItems)
						{
							ClearSiteMap(siteId);
						}
					}
					// The caller's array itself is stored, so later changes to it show up in
					// GetSiteMapMenuTypes.
					siteMapMenuTypes[siteId] = menuType;
				}
			}
			else
			{
				lock (syncLock)
				{
					if (!siteMapMenuTypes.ContainsKey(siteId))
					{
						siteMapMenuTypes.Add(siteId, menuType);
					}
				}
			}
		}

		/// <summary>
		/// Метод возвращает типы меню объединяемых при построении общей карты сайта.
		/// </summary>
		/// <param name="siteId">Сайт.</param>
		/// <returns></returns>
		public string[] GetSiteMapMenuTypes(string siteId)
		{
			// The lookup is case-sensitive on the site id because siteMapMenuTypes is built
			// without a comparer; a null id makes the dictionary throw ArgumentNullException.
			string[] result;
			// With no explicit setting, it returns a new array holding the top-level type of each
			// inherited configuration entry, so callers cannot change the cached one.
			if (!siteMapMenuTypes.TryGetValue(siteId, out result) || result == null)
			{
				// Each inherited entry is an array of menu types by level. Only its first element,
				// the top-level type, is returned, so each entry must hold at least one element.
				string[][] inherited = BXConfigurationUtility.Options.Site[siteId].GetCachedInheretedSiteMapMenuTypes();
				result = new string[inherited.Length];
				for (int i = 0; i < inherited.Length; i++)
					result[i] = inherited[i][0];
			}
			return result;
		}

		#endregion

		/// <summary>
		/// Конструктор.
		/// </summary>
		protected BXPublicMenu()
		{
			// Loads the active sites and their menu types before the instance is handed out,
			// because the lookup, site-map, breadcrumb and file methods validate against them.
			RefreshSettings();
		}

		/// <summary>
		/// Выполняет обновление публичного меню. Производится поиск всех типов I-конов и сопоставление их активным сайтам.
		/// </summary>
		public void RefreshSettings()
		{
			// Replaces every dictionary instead of clearing it, all inside syncLock. Cached menus,
			// built site maps and the values from the two site-map setters are therefore dropped
			// together. SetMenuTypes calls this after saving new types.
			lock (syncLock)
			{
				systemSites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				systemMenuTypes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
				menuItems = new SiteInfo();
				siteMap = new SiteMapInfo();
				// These two keep the default case-sensitive key comparison, unlike systemSites and
				// systemMenuTypes, so a site id must be spelled the same way when set and when
				// read.
				siteMapMenuTypes = new Dictionary<string, string[]>();
				siteMapNumberOfLevels = new Dictionary<string, int>();

				maxNumberOfRecords = DefaultMaxNumberOfRecords;

				// Inactive sites are left out, so later calls for them fail with
				// CouldNotFindSiteAmongActiveSites.
				foreach (BXSite site in BXSite.GetAllSitesReadOnly())
				{
					if (site.Active)
					{
						// устанавливаем соответсвия сайт - виртуальная директория
						string id = site.TextEncoder.Decode(site.Id);
						// The value is the site's folder prefix: UrlVirtualPath without its first
						// two characters, so "~/en/" is stored as "en/", and a path of two
						// characters or fewer is stored as an empty string. CheckAndCutUriSite
						// removes this prefix from URIs, and several methods put it back.
						systemSites.Add(id, (site.UrlVirtualPath.Length > 2) ? site.UrlVirtualPath.Substring(2) : "");
						systemMenuTypes.Add(id, new List<string>());

						// загружаем из БД список доступных типов меню для сайта
						Dictionary<string, string> menuTypes = GetMenuTypes(id);
						foreach (string menuType in menuTypes.Keys)
						{
							systemMenuTypes[id].Add(menuType);
						}
					}
				}
			}
		}

		/// <summary>
		/// Выводит детальную информацию о меню.
		/// </summary>
		/// <param name="showMap">Флаг, указывающий, что необходимо показывать по карте сайта.</param>
		/// <returns>Строка с отладочной информацией.</returns>
		public string Dump(bool showMap)
		{
			// Produces debug text. With showMap, the site map of each active site is printed as an
			// indented tree; otherwise the raw cache is listed per site, menu type and URI, with
			// each entry's time, VaryByQuery and ParentLevelUri.
			StringBuilder buffer = new StringBuilder();

			if (showMap)
			{
				foreach (KeyValuePair<string, string> site in systemSites)
				{
					buffer.AppendFormat("Site= {0}", site.Key);
					buffer.AppendLine();

					// GetSiteMap builds and caches the map when it is missing, so this dump can
					// load menus and wire up their items.
					BXPublicMenuItemCollection coll = GetSiteMap(site.Key);
					this.DumpInternal(ref buffer, coll, 1);
				}
			}
			else
			{
				foreach (KeyValuePair<string, MenuTypeInfo> site in menuItems)
				{
					buffer.AppendFormat("Site = {0}", site.Key);
					buffer.AppendLine();

					foreach (KeyValuePair<string, UriInfo> menu in site.Value)
					{
						buffer.AppendFormat("\tMenu type = {0}", menu.Key);
						buffer.AppendLine();

						foreach (KeyValuePair<string, BXUriItemCollection> uri in menu.Value)
						{
							buffer.AppendFormat("\t\tUri = {0} (RequestDate = {1}, VaryByQuery = {2}, ParentLevelUri = {3})", uri.Key, uri.Value.RequestDate, uri.Value.VaryByQuery, uri.Value.ParentLevelUri);
							buffer.AppendLine();

							if (uri.Value.ItemCollection == null)
							{
								buffer.AppendLine("\t\t\tNULL");
							}
							else
							{
								foreach (BXPublicMenuItem item in uri.Value.ItemCollection)
								{
									buffer.AppendFormat("\t\t\t{0} : {1} : {2} : {3} : {4}", item.Title, item.Link, item.Sort, item.Parent == null, item.Children == null);
									buffer.AppendLine();
								}
							}
						}
					}
				}
			}

			return buffer.ToString();
		}

		/// <summary>
		/// Prints each item indented by three spaces per level and descends through Children until
		/// a collection is null.
		/// </summary>
		private void DumpInternal(ref StringBuilder sb, BXPublicMenuItemCollection coll, int level)
		{
			if (coll != null)
			{
				string levelSpace = "";
				for (int i = 0; i < level; i++)
				{
					levelSpace += "   ";
				}

				foreach (BXPublicMenuItem item in coll)
				{
					sb.AppendFormat("{0}{1} : {2}", levelSpace, item.Title, item.Link);
					sb.AppendLine();

					this.DumpInternal(ref sb, item.Children, level + 1);
				}
			}
		}

		/// <summary>
		/// Возвращает элементы меню для текущей страницы.
		/// </summary>
		/// <param name="menuType">Тип меню.</param>
		/// <returns>Элементы меню.</returns>
		public BXPublicMenuItemCollection GetCurrentMenu(string menuType)
		{
			// Works on the request running on this thread, through HttpContext.Current.
			return GetMenuByContext(HttpContext.Current, menuType);
		}

		/// <summary>
		/// Возвращает элементы меню для текущей страницы.
		/// </summary>
		/// <param name="context">Контекст</param>
		/// <param name="menuType">Тип меню.</param>
		/// <returns>Коллекция элементов меню.</returns>
		public BXPublicMenuItemCollection GetMenuByContext(HttpContext context, string menuType)
		{
			// Validates the context's site and the menu type. It then looks up the menu for the
			// URL that BXSefUrlManager reports, reduced by PrepareUriParameter to a site-relative
			// URI; that step throws ArgumentException when the URL belongs to another site.
			BXSite site = BXSite.GetCurrentSite(context);
			if (site == null)
			{
				throw new ArgumentNullException("site");
			}
			string siteId = site.Id;

			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			if (!systemMenuTypes[siteId].Contains(menuType))
			{
				throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
			}

			// PathAndQuery keeps the query, so a menu can differ per query when its entry has
			// VaryByQuery set.
			string uri = BXSefUrlManager.GetUrl(context).PathAndQuery;
			uri = this.PrepareUriParameter(siteId, uri);

			return this.GetMenuByUriInternal(siteId, menuType, uri, false);
		}

		/// <summary>
		/// Возвращает коллекцию элементов меню без учета каких-либо подменю.
		/// </summary>
		/// <param name="menuType"></param>
		/// <param name="uri">Относительный ури (без имени приложения)</param>
		/// <returns></returns>
		public BXPublicMenuItemCollection GetMenuByUri(string menuType, string uri)
		{
			// The site is found from the absolute form of the given URI rather than from the
			// request, although PrepareUriParameter still consults the host of the current
			// request.
			BXSite site = BXSite.GetCurrentSite(new Uri(BXUri.ToAbsoluteUri(uri)));
			if (site == null)
			{
				throw new ArgumentOutOfRangeException("uri", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteForSpecifiedUri"));
			}
			string siteId = site.Id;

			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			if (!systemMenuTypes[siteId].Contains(menuType))
			{
				throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
			}

			uri = PrepareUriParameter(siteId, uri);

			BXPublicMenuItemCollection result = GetMenuByUriInternal(siteId, menuType, uri, false);
			return result;
		}

		/// <summary>
		/// Core lookup. It trims the cache first, then tries the URI and, for a URI with a query,
		/// also its path when that entry ignores queries. A found entry returns its items; when it
		/// has none, the method recurses to the menu of its ParentLevelUri or of its parent folder.
		/// A missing entry is loaded under syncLock from handlers or a .menu file, and the lookup
		/// repeats. siteMapMode pins every entry it touches and returns an entry's collection even
		/// when it is null, with no fallback.
		/// </summary>
		private BXPublicMenuItemCollection GetMenuByUriInternal(string siteId, string menuType, string uri, bool siteMapMode)
		{
			// Runs on every lookup; it costs only a count check until the limit is passed.
			ClearOldRecords(siteId, menuType);

			MenuTypeInfo menuTypeInfo = null;
			UriInfo uriInfo = null;
			BXUriItemCollection uriItemCollection = null;

			// Reads without the lock. If the site and type are cached but the exact URI is not, a
			// URI with a query falls back to its query-less path: for example, "news/?id=5" falls
			// back to the entry for BXUri.TrimEnd("news/"), but only when that entry was stored
			// with VaryByQuery false.
			if (menuItems.TryGetValue(siteId, out menuTypeInfo) && menuTypeInfo.TryGetValue(menuType, out uriInfo) && !uriInfo.TryGetValue(uri, out uriItemCollection))
			{
				int index = uri.IndexOf('?');
				if (index >= 0)
				{
					string parentUri = BXUri.TrimEnd(uri.Substring(0, index));
					BXUriItemCollection parentUriItemCollection;
					if (uriInfo.TryGetValue(parentUri, out parentUriItemCollection) && !parentUriItemCollection.VaryByQuery)
					{
						uriItemCollection = parentUriItemCollection;
					}
				}
			}

			if (uriItemCollection!=null)
			{
				// A site-map or tree lookup clears the time, which pins the entry against
				// ClearOldRecords. A normal lookup refreshes the time only of entries that already
				// have one, so pinned entries stay pinned.
				if (siteMapMode)
				{
					uriItemCollection.RequestDate = null;
				}
				else
				{
					if (uriItemCollection.RequestDate != null)
					{
						uriItemCollection.RequestDate = DateTime.Now;
					}
				}

				// In siteMapMode a null collection is returned as it is, so pages without their
				// own menu add no children to the map.
				if (uriItemCollection.ItemCollection != null || siteMapMode)
				{
					return uriItemCollection.ItemCollection;
				}
				else
				{
					// A ParentLevelUri set by a handler wins over the folder fallback.
					if (uriItemCollection.ParentLevelUri != null)
					{
						return GetMenuByUriInternal(siteId, menuType, uriItemCollection.ParentLevelUri, siteMapMode);
					}
					else if (uri.Length > 0)
					{
						// The parent URI is found by cutting. A URI with a query drops just the
						// query, so "news/item.aspx?id=5" gives "news/item.aspx". A URI without
						// one drops its last segment: "news/2024/item.aspx" gives "news/2024/",
						// "news/2024/" gives "news/", and "news" gives the site root "". The empty
						// root with no collection ends the chain with null.
						int index = uri.IndexOf('?');
						string partBeforeQuerystring = (index >= 0) ? uri.Substring(0, index) : uri;

						if (partBeforeQuerystring.Length > 0 && index < 0)
						{
							int secondPartOfUri = partBeforeQuerystring.LastIndexOf('/');
							if (secondPartOfUri + 1 == partBeforeQuerystring.Length)
							{
								secondPartOfUri = partBeforeQuerystring.LastIndexOf('/', secondPartOfUri - 1);
							}
							if (secondPartOfUri < 0)
							{
								partBeforeQuerystring = string.Empty;
							}
							else
							{
								partBeforeQuerystring = partBeforeQuerystring.Remove(secondPartOfUri + 1);
							}
						}

						return GetMenuByUriInternal(siteId, menuType, partBeforeQuerystring, siteMapMode);
					}

					return null;
				}
			}
			else
			{
				menuTypeInfo = null;
				uriInfo = null;
				uriItemCollection = null;

				// Loading happens under syncLock and only after a second lookup inside it, so
				// concurrent misses for the same URI load it once. Missing site and type levels
				// are created on the way.
				lock (syncLock)
				{
					if (!(menuItems.TryGetValue(siteId, out menuTypeInfo) && menuTypeInfo.TryGetValue(menuType, out uriInfo) && uriInfo.TryGetValue(uri, out uriItemCollection)))
					{
						if (menuTypeInfo == null)
						{
							menuItems[siteId] = (menuTypeInfo = new MenuTypeInfo());
						}

						if (uriInfo == null)
						{
							menuTypeInfo[menuType] = (uriInfo = new UriInfo());
						}

						// Handlers are asked first; the .menu file is read only when no handler
						// returned a usable result.
						if (!this.ReadFromEvent(siteId, menuType, uri, siteMapMode, uriInfo))
						{
							this.ReadFromFile(siteId, menuType, uri, siteMapMode, uriInfo);
						}
					}
				}

				// The recursive call now takes the hit path above, so a freshly loaded entry gets
				// the same time handling and fallbacks as a cached one.
				return GetMenuByUriInternal(siteId, menuType, uri, siteMapMode);
			}
		}

		/// <summary>
		/// Loads the menu file for the URI's folder. The query is removed, the site folder is put
		/// back behind "~/", and for a known site the path goes through
		/// BXSiteRemapUtility.MapVirtualPath. A found file adds its items under the query-less URI
		/// with VaryByQuery false. No file adds an empty marker under the full URI, so the next
		/// lookup falls back to the parent folder without reading the disk again. Existing keys are
		/// never overwritten.
		/// </summary>
		private bool ReadFromFile(string siteId, string menuType, string uri, bool siteMapMode, UriInfo uriInfo)
		{
			//we have to remove querystring here
			int index = uri.IndexOf('?');
			string realFileName = (index >= 0) ? uri.Substring(0, index) : uri;

			// check for using loading from file system (if uri overlap a menu item iterator's uri)
			string uriPath = "~/" + systemSites[siteId] + realFileName;

			//mapping for remote sites!
			BXSite site = BXSite.GetById(siteId);
			if (site != null)
				uriPath = BXSiteRemapUtility.MapVirtualPath(uriPath, site, true);

			Dictionary<string, BXUriItemCollection> itemCollection;
			if (!LoadMenuItemCollectionFromFile(menuType, uriPath, realFileName, out itemCollection))
			{
				return false;
			}

			DateTime? requestDate = null;
			if (!siteMapMode)
			{
				requestDate = DateTime.Now;
			}

			if (itemCollection != null)
			{
				foreach (KeyValuePair<string, BXUriItemCollection> item in itemCollection)
				{
					if (!uriInfo.ContainsKey(item.Key))
					{
						uriInfo[item.Key] = new BXUriItemCollection(item.Value.ItemCollection, false, null, requestDate);
					}
				}
			}
			else
			{
				if (!uriInfo.ContainsKey(uri))
				{
					uriInfo[uri] = new BXUriItemCollection(null, false, null, requestDate);
				}
			}

			return true;
		}

		/// <summary>
		/// Copies handler results into the cache and returns false when no handler gave any, so the
		/// caller tries the file instead. Entries flagged VaryByQuery keep their full key. The
		/// others are stored under the key cut at '?' and passed through BXUri.TrimEnd, so every
		/// query on that path reuses them. The time is now for normal lookups and null in
		/// siteMapMode, and keys already cached are left as they are.
		/// </summary>
		private bool ReadFromEvent(string siteId, string menuType, string uri, bool siteMapMode, UriInfo uriInfo)
		{
			Dictionary<string, BXUriItemCollection> itemCollection;
			if (!LoadMenuItemCollectionFromEvent(siteId, menuType, uri, siteMapMode, out itemCollection))
			{
				return false;
			}

			DateTime? requestDate = null;
			if (!siteMapMode)
			{
				requestDate = DateTime.Now;
			}

			foreach (KeyValuePair<string, BXUriItemCollection> item in itemCollection)
			{
				if (item.Value.VaryByQuery)
				{
					if (!uriInfo.ContainsKey(item.Key))
					{
						uriInfo[item.Key] = new BXUriItemCollection(item.Value.ItemCollection, item.Value.VaryByQuery, item.Value.ParentLevelUri, requestDate);
					}
				}
				else
				{
					// Sometime meuns can be without querystring, however the menu items do exist with querystring
					// This can be used by code behind calls for example
					int index = item.Key.IndexOf('?');
					string removedQueryString = index >= 0 ? BXUri.TrimEnd(item.Key.Substring(0, index)) : item.Key;
					if (!uriInfo.ContainsKey(removedQueryString))
					{
						uriInfo[removedQueryString] = new BXUriItemCollection(item.Value.ItemCollection, item.Value.VaryByQuery, item.Value.ParentLevelUri, requestDate);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Trims one site and menu type when it holds more than maxNumberOfRecords entries. Pinned
		/// entries, those with no time, are only counted; timed entries are grouped by time, oldest
		/// first, and half of them are removed. With 1001 entries of which 1 is pinned, the limit
		/// becomes 501 and the 500 oldest timed entries go. That leaves 501, which does not trigger
		/// a trim again until another entry is added.
		/// </summary>
		private void ClearOldRecords(string siteId, string menuType)
		{
			// if we have too many records we must remove some parent of not used more often than others
			if (menuItems.ContainsKey(siteId) && menuItems[siteId].ContainsKey(menuType) && menuItems[siteId][menuType].Count > maxNumberOfRecords)
			{
				lock (syncLock)
				{
					// if we still have too many records, we should remove some
					if (menuItems[siteId][menuType].Count > maxNumberOfRecords)
					{
						// find items for deletion
						int forceIncludeRecords = 0; // force included menus are never deleted
						// SortedList keeps the times in ascending order, so iteration reaches the
						// least recently used URIs first; URIs that share one time share a list.
						SortedList<DateTime, List<string>> sortedMenuItems = new SortedList<DateTime, List<string>>();

						foreach (KeyValuePair<string, BXUriItemCollection> uri in menuItems[siteId][menuType])
						{
							if (uri.Value.RequestDate == null)
							{
								forceIncludeRecords++;
							}
							else
							{
								if (!sortedMenuItems.ContainsKey((DateTime)uri.Value.RequestDate))
								{
									sortedMenuItems.Add((DateTime)uri.Value.RequestDate, new List<string>());
								}
								sortedMenuItems[(DateTime)uri.Value.RequestDate].Add(uri.Key);
							}
						}

						// next time try to count more records
						maxNumberOfRecords = forceIncludeRecords + 500;

						// remove necessary items
						int numberOfRecordsForRemoving = (menuItems[siteId][menuType].Count - forceIncludeRecords) / 2;
						int counter = 0;

						foreach (KeyValuePair<DateTime, List<string>> items in sortedMenuItems)
						{
							foreach (string uri in items.Value)
							{
								if (counter >= numberOfRecordsForRemoving)
									break;

								menuItems[siteId][menuType].Remove(uri);
								counter++;
							}
							if (counter >= numberOfRecordsForRemoving)
								break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Метод вызывает обработчиков, которые возвращают коллекцию публичного меню.
		/// </summary>
		/// <param name="siteId">Идентификатор сайта.</param>
		/// <param name="menuType">Тип меню.</param>
		/// <param name="uri">Строка URI.</param>
		/// <param name="siteMapMode">Режим карты сайта. Если True метод вызывает обработчики ТОЛЬКО для построения карты сайта.</param>
		/// <param name="itemCollection">Коллекция элементов.</param>
		/// <returns>Возвращает True если обработчики завершились удачно и есть данные о публичном меню.</returns>
		private bool LoadMenuItemCollectionFromEvent(string siteId, string menuType, string uri, bool siteMapMode, out Dictionary<string, BXUriItemCollection> itemCollection)
		{
			// Asks handlers of the GeneratePublicMenu command for the menu of one URI. The command
			// carries the site id, the menu type, the URI with the site folder put back,
			// siteMapMode and a virtual page path. Each OK result is either one
			// BXLoadMenuCommandParameter, stored under the requested URI, or a dictionary of them
			// keyed by URI, each stored under its normalized key. Items are copied into a new
			// collection and sorted. Returns true when any handler gave one of these.
			bool result = false;
			itemCollection = null;

			BXCommand command = new BXCommand("Nordenex.Main.GeneratePublicMenu");
			command.Parameters.Add("siteId", siteId);
			command.Parameters.Add("menuType", menuType);

			//если корень конфигурации - не корень физический
			command.Parameters.Add("uri", BXUri.Combine(systemSites[siteId], uri));
			command.Parameters.Add("siteMapMode", siteMapMode);

			//костылик для случая /index.aspx будет перенаправлять на /default.aspx, однако
			//в випагах все равно /index.aspx и там будет путаница в тестах
			string orgUri = uri;

			string uriPath;
			// If the combined URI cannot be turned into a virtual relative path, the method
			// returns false and sends no command.
			try
			{
				uriPath = BXPath.ToVirtualRelativePath(BXUri.GetPath(BXUri.Combine(systemSites[siteId], uri)));
			}
			catch
			{
				return result;
			}
		
			// A URI that is not a page is treated as a folder: uriPath gets "/Default.aspx"
			// appended, and orgUri becomes the folder's Default.aspx URI with the query kept. For
			// "news/?x=1", scriptName is BXUri.TrimEnd("news/"), and orgUri is scriptName +
			// "/Default.aspx?x=1".
			if (!BXPath.IsPage(uriPath))
			{
				//получили ссылку из дирикории - проапдейтим запрос на дефолтную страницу дирикории
				string scriptName = String.Empty, rest = String.Empty;
				int i = uri.IndexOf('?');
				if (i >= 0)
				{
					scriptName = BXUri.TrimEnd(uri.Substring(0, i));
					rest = uri.Substring(i + 1);
				}
				else
					scriptName = BXUri.TrimEnd(uri);

				orgUri = (!string.IsNullOrEmpty(rest)) ?
						scriptName + "/" + "Default.aspx?" + rest
						:
						scriptName + "/" + "Default.aspx";

				uriPath += "/Default.aspx";
			}

			command.Parameters.Add("uriPath", uriPath);
			command.Send();

			foreach (BXCommandResult commandResult in command.CommandResultDictionary.Values)
			{
				if (commandResult.CommandResult == BXCommandResultType.Ok)
				{
					//the only parameter
					BXLoadMenuCommandParameter parameterItem = commandResult.Result as BXLoadMenuCommandParameter;
					// When several handlers return a single parameter, the first one stored under
					// the URI stays and the later ones are ignored.
					if (parameterItem != null)
					{
						result = true;
						if (itemCollection == null)
						{
							itemCollection = new Dictionary<string, BXUriItemCollection>(_menuItemComparer);
						}

						BXPublicMenuItemCollection resultMenuItemCollection = null;
						// A null ItemList gives a null collection, the same "no menu here" marker
						// that makes lookups fall back to ParentLevelUri or the parent folder.
						if (parameterItem.ItemList != null)
						{
							resultMenuItemCollection = new BXPublicMenuItemCollection();
							resultMenuItemCollection.AddRange(parameterItem.ItemList);
							resultMenuItemCollection.Sort(itemSortComparer);
						}

						// ParentLevelUri is rewritten on the handler's own object into the same
						// site-relative form as the cache keys. PrepareUriParameter throws
						// ArgumentException when the URI points to another site, and that
						// exception leaves this method.
						if (parameterItem.ParentLevelUri != null)
						{
							parameterItem.ParentLevelUri = PrepareUriParameter(siteId, parameterItem.ParentLevelUri);
							parameterItem.ParentLevelUri = BXPath.TrimStart(parameterItem.ParentLevelUri);
						}

						if (!itemCollection.ContainsKey(uri))
						{
							itemCollection.Add(uri, new BXUriItemCollection(resultMenuItemCollection, parameterItem.VaryByQuery, parameterItem.ParentLevelUri));
						}
					}
					else
					{
						//the set of parameters - в случае с заголовками навигационных цепочек мы не знаем зарнее их адреса - поэтому
						//возвращаем набор параметров
						System.Collections.Generic.IDictionary<string, BXLoadMenuCommandParameter> dictionaryItem = commandResult.Result as System.Collections.Generic.IDictionary<string, BXLoadMenuCommandParameter>;
						// A dictionary result lets one handler describe menus for several URIs at
						// once.
						if (dictionaryItem != null)
						{
							result = true;
							if (itemCollection == null)
							{
								itemCollection = new Dictionary<string, BXUriItemCollection>(_menuItemComparer);
							}
							foreach (var kvp in dictionaryItem)
							{
								BXLoadMenuCommandParameter paramValue = kvp.Value;

								BXPublicMenuItemCollection resultMenuItemCollection = null;
								if (paramValue.ItemList != null)
								{
									resultMenuItemCollection = new BXPublicMenuItemCollection();
									resultMenuItemCollection.AddRange(paramValue.ItemList);
									resultMenuItemCollection.Sort(itemSortComparer);
								}

								if (paramValue.ParentLevelUri != null)
								{
									paramValue.ParentLevelUri = PrepareUriParameter(siteId, paramValue.ParentLevelUri);
									paramValue.ParentLevelUri = BXPath.TrimStart(paramValue.ParentLevelUri);
								}

								// Keys go through BXPath.TrimStart and, when not empty,
								// PrepareUriParameter, so they match the site-relative form that
								// lookups use; an empty key stays empty and stands for the site
								// root.
								string normalizedKey = BXPath.TrimStart(kvp.Key);
								if (!string.IsNullOrEmpty(normalizedKey))
									normalizedKey = PrepareUriParameter(siteId, normalizedKey);

								if (!itemCollection.ContainsKey(normalizedKey))
								{
									itemCollection.Add(normalizedKey, new BXUriItemCollection(resultMenuItemCollection, paramValue.VaryByQuery, paramValue.ParentLevelUri));
								}
							}

							//добавим ключ для /index.aspx
							if (!itemCollection.ContainsKey(uri))
							{
								// The requested URI gets the entry stored under orgUri when there
								// is one. Otherwise it gets a placeholder with no items and
								// VaryByQuery true; ReadFromEvent stores this under the exact URI,
								// and lookups then resolve it through the parent folder.
								if(itemCollection.ContainsKey(orgUri))
									itemCollection.Add(uri, itemCollection[orgUri]);
								else
									itemCollection.Add(uri, new BXUriItemCollection(null, true, null)); //empty параметры
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Finds and parses the .menu file for a virtual path. A null, empty or non-app-relative
		/// path means the application root. When the mapped file name is default.aspx, ignoring
		/// case, the folder above it is searched; otherwise the path itself is used as the folder,
		/// so "~/news/" with type "left" looks for news/left.menu. Returns true in both cases, and
		/// a missing file gives a null dictionary.
		/// </summary>
		private bool LoadMenuItemCollectionFromFile(string menuType, string path, string uriPath, out Dictionary<string, BXUriItemCollection> itemCollection)
		{
			string rv = (!string.IsNullOrEmpty(path) && VirtualPathUtility.IsAppRelative(path)) ? path : VirtualPathUtility.AppendTrailingSlash("~");
			string physicalPath = HostingEnvironment.MapPath(rv);

			string folderVirtualPath = string.Empty;
			string folderPhysicalPath = string.Empty;
			if (string.Equals(Path.GetFileName(physicalPath), "default.aspx", StringComparison.InvariantCultureIgnoreCase))
			{
				folderVirtualPath = VirtualPathUtility.GetDirectory(rv);
				folderPhysicalPath = Path.GetDirectoryName(physicalPath);
			}
			else
			{
				folderVirtualPath = rv;
				folderPhysicalPath = physicalPath;
			}

			string menuFileShortName = menuType + ".menu";
			string menuFileNameRelative = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(folderVirtualPath), menuFileShortName);

			string menuFileName = Path.Combine(folderPhysicalPath, menuFileShortName);

			if (!File.Exists(menuFileName))
			{
				itemCollection = null; //это норма
				return true;
			}

			// Holds one entry keyed by uriPath, which the caller passes as the query-less
			// site-relative URI; VaryByQuery false lets URIs with any query reuse it.
			itemCollection = new Dictionary<string, BXUriItemCollection>();
			BXPublicMenuItemCollection rightItemCollection = LoadInternal(menuFileNameRelative, menuFileName);

			itemCollection.Add(uriPath,
				new BXUriItemCollection(rightItemCollection, false, null));

			return true;

		}

		/// <summary>
		/// Parses the file and records its app-relative path on the collection as MenuFilePath.
		/// Setting XmlResolver to null stops the reader from resolving external resources that the
		/// file refers to.
		/// </summary>
		private static BXPublicMenuItemCollection LoadInternal(string menuFileNameRelative, string menuFileName)
		{
			BXPublicMenuItemCollection result;
			using (XmlTextReader reader = new XmlTextReader(menuFileName))
			{
				reader.XmlResolver = null;
				result = LoadXml(reader);
			}
			result.MenuFilePath = menuFileNameRelative;
			return result;
		}

		/// <summary>
		/// Recursive part of GetMenuTreeByUri. processedLinks, compared with the URL comparer,
		/// stops a URI from being expanded twice, which also ends link cycles. Level n uses
		/// menuType[n-1], or the last type when the array is shorter: with ["top", "left"], levels
		/// 2 and 3 both use "left". Lookups run in siteMapMode, so the entries they read are
		/// pinned.
		/// </summary>
		private void GetMenuTreeByUriInternal(string[] menuType, string uri, int numberOfLevels, int level, string siteId, BXPublicMenuItem parentItem, ref Dictionary<string, bool> processedLinks)
		{
			if (processedLinks.ContainsKey(uri))
			{
				return;
			}
			else
			{
				processedLinks.Add(uri, true);

				BXPublicMenuItemCollection children = GetMenuByUriInternal(siteId, (level - 1 > menuType.Length - 1) ? menuType[menuType.Length - 1] : menuType[level - 1], uri, true);
				if (children == null)
				{
					return;
				}

				// Children gets a Clone(true) of the cached collection rather than the cached
				// collection itself, and the Parent links set below go on the items of that clone.
				parentItem.Children = children.Clone(true);
				// Recursion stops once level reaches numberOfLevels. With 3 levels, children are
				// loaded at levels 2 and 3, and the loop below runs only at level 2.
				if (numberOfLevels <= level)
				{
					return;
				}

				foreach (BXPublicMenuItem cpix in parentItem.Children)
				{
					cpix.Parent = parentItem;

					// Only links that are not absolute and that belong to this site are followed.
					// A link without a query goes through BXUri.TrimEnd, and CheckAndCutUriSite
					// strips the site folder so the link matches the cache keys.
					string link = cpix.InternalLinkRepresentation;
					if (BXUri.GetUriType(link) != BXUriType.Absolute)
					{
						// we should make necessary syncronizaion via checking and cutting 
						// site name and make app_relative link, if such link (menu item sublink) doesn't point to another site
						if (!link.Contains("?"))
							link = BXUri.TrimEnd(link);

						if (CheckAndCutUriSite(ref link, siteId))
						{
							this.GetMenuTreeByUriInternal(menuType, link, numberOfLevels, level + 1, siteId, cpix, ref processedLinks);
						}
					}
				}
			}
		}

		/// <summary>
		/// Метод для создания дерева меню от первого уровня (первые уровни карты) до страницы, указанной в адресе.
		/// </summary>
		/// <param name="menuType">Типы обрабатываемых меню.</param>
		/// <param name="uri">Адрес страницы.</param>
		/// <param name="numberOfLevels">Количество уровней меню.</param>
		/// <returns>Дерево страниц меню до страницы, указанной в адресе.</returns>
		public BXPublicMenuItemCollection GetMenuTreeByUri(string[] menuType, string uri, int numberOfLevels)
		{
			// find site for specified uri
			BXSite site = BXSite.GetCurrentSite(new Uri(BXUri.ToAbsoluteUri(uri)));
			if (site == null)
			{
				throw new ArgumentOutOfRangeException("uri", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteForSpecifiedUri"));
			}
			string siteId = site.Id;

			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			if (menuType == null)
			{
				throw new ArgumentNullException("menuType");
			}

			if (menuType.Length <= 0)
			{
				throw new ArgumentNullException("menuType");
			}

			foreach (string currentMenuType in menuType)
			{
				if (!systemMenuTypes[siteId].Contains(currentMenuType))
				{
					throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
				}
			}

			uri = this.PrepareUriParameter(siteId, uri);

			// Levels below 1 are raised to 1, which returns just the top menu.
			if (numberOfLevels <= 0)
			{
				numberOfLevels = 1;
			}

			// One visited set serves the whole call, so a URI linked from several top items is
			// expanded only under the first.
			Dictionary<string, bool> processedLinks = new Dictionary<string, bool>(_menuItemComparer);

			BXPublicMenuItemCollection result = null;
			// The top level is a normal lookup with menuType[0], so its entry gets a request time,
			// while deeper levels are loaded in siteMapMode.
			BXPublicMenuItemCollection parentItems = GetMenuByUriInternal(siteId, menuType[0], uri, false);
			if (parentItems == null)
			{
				return result;
			}

			// The caller gets a Clone(true) of the cached collection, and the expansion sets
			// Children on the items of this copy.
			result = parentItems.Clone(true);
			if (numberOfLevels <= 1)
			{
				return result;
			}

			foreach (BXPublicMenuItem parentItem in result)
			{
				string link = parentItem.InternalLinkRepresentation;
				if (BXUri.GetUriType(link) != BXUriType.Absolute)
				{
					if (!link.Contains("?"))
						link = BXUri.TrimEnd(link);

					// we should make necessary syncronizaion via checking and cutting 
					// site name and make app_relative link, if such link (menu item sublink) doesn't point to another site
					if (CheckAndCutUriSite(ref link, siteId))
					{
						this.GetMenuTreeByUriInternal(menuType, link, numberOfLevels, 2, siteId, parentItem, ref processedLinks);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Maps an active site id, ignoring case, to its folder prefix without "~/", for example
		/// "en/", or "" for a site at the root.
		/// </summary>
		private Dictionary<string, string> systemSites;
		/// <summary>
		/// Maps an active site id to the menu type names registered for it; Contains on the list is
		/// case-sensitive.
		/// </summary>
		private Dictionary<string, List<string>> systemMenuTypes;
		/// <summary>
		/// Maps a site id to the menu types set through SetSiteMapMenuTypes.
		/// </summary>
		private Dictionary<string, string[]> siteMapMenuTypes;
		/// <summary>
		/// Maps a site id to the depth set through SetSiteMapNumberOfLevels; an absent entry means
		/// 0, which is unlimited.
		/// </summary>
		private Dictionary<string, int> siteMapNumberOfLevels;
		/// <summary>
		/// The three-level menu cache: site, then menu type, then URI.
		/// </summary>
		private SiteInfo menuItems;
		/// <summary>
		/// Maps a site id to its built site map; the entry stays until ClearSiteMap or
		/// RefreshSettings removes it.
		/// </summary>
		private SiteMapInfo siteMap;

		/// <summary>
		/// Shared by every URI-keyed dictionary in this class, so key equality is the same
		/// everywhere.
		/// </summary>
		private static WebApplicationUrlComparer _menuItemComparer = new WebApplicationUrlComparer();

		/// <summary>
		/// Метод возвращает дерево страниц, построенное по карте сайта с учетом типов меню и количества уровней.
		/// </summary>
		 /// <param name="siteId">Идентификатор сайта.</param>
		/// <returns>Дерево страниц.</returns>
		public BXPublicMenuItemCollection GetSiteMap(string siteId)
		{
			// Validates the site, then returns the cached site map when there is one; otherwise it
			// builds the map once under syncLock.
			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			if (siteMap.ContainsKey(siteId))
			{
				return siteMap[siteId];
			}

			// Each inherited configuration entry is an array of menu types by level: element 0 is
			// read at the site root "", and element n-1 serves level n below it.
			string[][] menuTypes = BXConfigurationUtility.Options.Site[siteId].GetCachedInheretedSiteMapMenuTypes();
			int numberOfLevels = this.GetSiteMapNumberOfLevels(siteId);
			BXPublicMenuItemCollection result;

			if (siteMap.TryGetValue(siteId, out result))
				return result;

			lock (syncLock)
			{
				// check again because while waiting for second thread we lock a context
				if (siteMap.TryGetValue(siteId, out result))
					return result;

				Dictionary<string, bool> processedLinks = new Dictionary<string, bool>(_menuItemComparer);
				// The root item is titled from the localized RootItem message and links to the
				// site folder; its collection is stored in siteMap before the tree is filled.
				BXPublicMenuItem item = new BXPublicMenuItem();
				item.Title = BXLoc.GetModuleMessage("main", "PublicMenu.RootItem.Title");
				item.Links.Add(this.systemSites[siteId]);
				result = new BXPublicMenuItemCollection();
				result.Add(item);
				siteMap[siteId] = result;

				BXPublicMenuItemCollection mergedCollection = null;
				BXPublicMenuItemCollection coll = null;
				BXPublicMenuItemCollection collMenu = null;

				// processedLinks is shared across all entries, so a URI reached from one entry's
				// menu is not expanded again under a later one.
				foreach (string[] menuType in menuTypes)
				{
					// Site-map lookups pin the entries they read and hand back the cached
					// collections themselves. The Parent and Children links set below therefore
					// land on cached items, and ClearSiteMap undoes them.
					collMenu = GetMenuByUriInternal(siteId, menuType[0], "", true);
					if (collMenu != null)
					{
						// The first non-empty top collection is used as it is. When a later one is
						// also non-empty, both go into a new collection, so the cached ones keep
						// their size. With tops [a1, a2] and [b1], the root gets the new
						// collection [a1, a2, b1]; with a single non-empty top, the root gets that
						// cached collection itself.
						if (coll == null || coll.Count == 0)
						{
							coll = collMenu;
						}
						else
						{
							if (collMenu.Count > 0)
							{
								// we have to create new collection because current one will be changed
								if (mergedCollection == null)
								{
									mergedCollection = new BXPublicMenuItemCollection();
									mergedCollection.AddRange(coll);
								}

								mergedCollection.AddRange(collMenu);
							}
						}

						foreach (BXPublicMenuItem parentItem in collMenu)
						{
							string link = parentItem.InternalLinkRepresentation;
							parentItem.Parent = item;
							if (BXUri.GetUriType(link) != BXUriType.Absolute)
							{
								if (!link.Contains("?"))
									link = BXUri.TrimEnd(link);

								if (CheckAndCutUriSite(ref link, siteId))
								{
									this.GetSiteMapInternal(siteId, numberOfLevels, menuType, link, 2, parentItem, ref processedLinks);
								}
							}
						}

					}

				}

				// Children are attached only at the end, after all entries have been expanded.
				item.Children = mergedCollection != null ? mergedCollection : coll;
			}
			return result;
		}

		/// <summary>
		/// Expands one item: it loads the menu at uri for the level's menu type in siteMapMode and
		/// assigns the cached collection itself as the item's Children, or null when the URI has no
		/// menu. It recurses while numberOfLevels is 0 or greater than currentLevel, and skips URIs
		/// already in processedLinks. Level n uses menuType[n-1], or the last type when the array
		/// is shorter.
		/// </summary>
		private void GetSiteMapInternal(string siteId, int numberOfLevels, string[] menuType, string uri, int currentLevel, BXPublicMenuItem parentItem, ref Dictionary<string, bool> processedLinks)
		{
			if (processedLinks.ContainsKey(uri))
			{
				return;
			}
			else
			{
				processedLinks.Add(uri, true);
				BXPublicMenuItemCollection col = GetMenuByUriInternal(siteId, (currentLevel - 1 > menuType.Length - 1) ? menuType[menuType.Length - 1] : menuType[currentLevel - 1], uri, true);
				parentItem.Children = col;

				if (numberOfLevels == 0 || numberOfLevels > currentLevel)
				{
					if (col != null)
					{
                        // note: this function is recursive
						foreach (BXPublicMenuItem item in col)
						{
							// Parent is set on the cached item itself; this is how
							// SearchBreadCrumbItem later recognizes items that belong to the site
							// map.
							item.Parent = parentItem;
							string link = item.InternalLinkRepresentation;
							if (BXUri.GetUriType(link) != BXUriType.Absolute)
							{
								// we should make necessary syncronizaion via checking and cutting 
								// site name and make app_relative link, if such link (menu item sublink) doesn't point to another site
								link = BXUri.ToAppRelativeUri(link);
								// Unlike in the tree builder, links here are made app-relative
								// with BXUri.ToAppRelativeUri before the trim and the site check.
								if (!link.Contains("?"))
									link = BXUri.TrimEnd(link);

								if (CheckAndCutUriSite(ref link, siteId))
								{
									GetSiteMapInternal(siteId, numberOfLevels, menuType, link, currentLevel + 1, item, ref processedLinks);
								}
							}
						}
					}
				}
			}
		}
        #region Clearing/Recreating

		/// <summary>
		/// Handles the RefreshMenuCache event. For each active site and each of its menu types, it
		/// removes with subUri true the cached URIs that start with the site's folder prefix as
		/// prepared by PrepareUriParameter.
		/// </summary>
		[BXEventListener("Nordenex.Main.BXPublicPanel.RefreshMenuCache")]
		public static void ClearMenu(BXCommand command)
		{
			BXPublicMenu instance = BXPublicMenu.Menu;
			foreach (KeyValuePair<string, string> site in instance.systemSites)
			{
				foreach (string menuType in instance.systemMenuTypes[site.Key])
				{
					instance.ClearMenu(site.Key, menuType, site.Value, true);
				}
			}
		}

		public void ClearMenu(string filePath)
		{
			string relativePath;
			// The path is turned into a virtual relative path and mapped back to its site and its
			// site-relative path through BXSiteRemapUtility.UnmapVirtualPath; when no site is
			// found, ArgumentOutOfRangeException is thrown.
			BXSite site = BXSiteRemapUtility.UnmapVirtualPath(BXPath.ToVirtualRelativePath(filePath), out relativePath);
			if (site == null)
			{
				throw new ArgumentOutOfRangeException("uri", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteForSpecifiedUri"));
			}

			// The folder that holds the file becomes the cache URI, and the file name without
			// extension becomes the menu type. A file left.menu in the news folder therefore
			// clears type "left" for that folder's URI only.
			string directoryUri = BXUri.ToRelativeUri(BXPath.GetDirectory(relativePath));
			string menuType = Path.GetFileNameWithoutExtension(filePath);

			string siteId = site.TextEncoder.Decode(site.Id);
			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			if (!systemMenuTypes[siteId].Contains(menuType))
			{
					throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
			}
			this.ClearMenu(siteId, menuType, directoryUri, false);
		}

		/// <summary>
		/// Removes cached entries for one site and menu type. With subUri, every key that begins
		/// with uri, compared as plain text ignoring case, is removed; otherwise only the key equal
		/// to uri under the URL comparer is removed. Removing a pinned entry also clears the site
		/// map, because the map holds that entry's items.
		/// </summary>
		public void ClearMenu(string siteId, string menuType, string uri, bool subUri)
		{
			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			if (!systemMenuTypes[siteId].Contains(menuType))
			{
				throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
			}

			// A URI that PrepareUriParameter rejects is used unchanged instead of failing the
			// call.
			try
			{
				uri = this.PrepareUriParameter(siteId, uri);
			}
			catch (ArgumentException) { }

			MenuTypeInfo menuTypeInfo = null;
			UriInfo uriInfo = null;
			List<string> keysToClear;
			if (subUri)
			{
				if (menuItems.TryGetValue(siteId, out menuTypeInfo) && menuTypeInfo.TryGetValue(menuType, out uriInfo))
				{
					lock (syncLock)
					{
						if (menuItems.TryGetValue(siteId, out menuTypeInfo) && menuTypeInfo.TryGetValue(menuType, out uriInfo))
						{
							keysToClear = new List<string>();
							// The keys are copied first so that entries can be removed while
							// looping.
							keysToClear.AddRange(uriInfo.Keys);
							foreach (string uriKey in keysToClear)
							{
								if (uriKey.StartsWith(uri, StringComparison.InvariantCultureIgnoreCase))
								{
									if (uriInfo[uriKey].RequestDate == null)
									{
										ClearSiteMap(siteId);
									}

									uriInfo.Remove(uriKey);
								}
							}
						}
					}
				}
			}
			else
			{
				BXUriItemCollection uriItemCollection;
				if (menuItems.TryGetValue(siteId, out menuTypeInfo) && menuTypeInfo.TryGetValue(menuType, out uriInfo) && uriInfo.TryGetValue(uri, out uriItemCollection))
				{
					lock (syncLock)
					{
						if (menuItems.TryGetValue(siteId, out menuTypeInfo) && menuTypeInfo.TryGetValue(menuType, out uriInfo) && uriInfo.TryGetValue(uri, out uriItemCollection))
						{
							if (uriItemCollection.RequestDate == null)
							{
								ClearSiteMap(siteId);
							}
							uriInfo.Remove(uri);
						}
					}
				}
			}
		}

		/// <summary>
		/// Undoes the site map of one site. Every cached item of every menu type loses its Parent
		/// and Children, pinned entries that hold items get the current time so ClearOldRecords may
		/// remove them again, and the site-map entry is dropped so GetSiteMap rebuilds it. Does
		/// nothing when no map is cached.
		/// </summary>
		private void ClearSiteMap(string siteId)
		{
			if (siteMap.ContainsKey(siteId))
			{
				lock (syncLock)
				{
					if (siteMap.ContainsKey(siteId))
					{
						foreach (UriInfo uriInfoOfMenuItemCollection in menuItems[siteId].Values)
						{
							foreach (BXUriItemCollection uriItemCollectionInfo in uriInfoOfMenuItemCollection.Values)
							{
								if (uriItemCollectionInfo.ItemCollection != null)
								{
									foreach (BXPublicMenuItem item in uriItemCollectionInfo.ItemCollection)
									{
										item.Parent = null;
										item.Children = null;
									}
									if (uriItemCollectionInfo.RequestDate == null)
									{
										uriItemCollectionInfo.RequestDate = DateTime.Now;
									}
								}
							}
						}
						siteMap.Remove(siteId);
					}
				}
			}
		}

		#endregion

		#region Breadcrumbs

		/// <summary>
		/// Возвращает элементы, формирующие навигационную цепочку, для текущей страницы.
		/// </summary>
		/// <returns>Массив элементов навигационной цепочки.</returns>
		public BXPublicMenuItem[] GetCurrentBreadCrumb()
		{
			// Works on the request running on this thread.
			return GetBreadCrumbByContext(HttpContext.Current);
		}

		/// <summary>
		/// Возвращает массив элементов навигационной цепочки.
		/// </summary>
		/// <param name="context">Контекст.</param>
		/// <returns>Массив элементов навигационной цепочки.</returns>
		public BXPublicMenuItem[] GetBreadCrumbByContext(HttpContext context)
		{
			BXSite site = BXSite.GetCurrentSite(context);
			if (site == null)
			{
				throw new ArgumentNullException("site");
			}
			string siteId = site.Id;

			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			// The breadcrumb uses the raw request URL, whereas GetMenuByContext uses the URL from
			// BXSefUrlManager.
			string uri = context.Request.RawUrl;
			uri = this.PrepareUriParameter(siteId, uri);

			return GetBreadCrumbByUriInternal(siteId, uri);
		}

		/// <summary>
		/// Возвращает массив элементов навигационной цепочки.
		/// </summary>
		/// <param name="uri">Строка URI.</param>
		/// <returns>Массив элементов навигационной цепочки.</returns>
		public BXPublicMenuItem[] GetBreadCrumbByUri(string uri)
		{
			// The site is found from the absolute form of the given URI.
			BXSite site = BXSite.GetCurrentSite(new Uri(BXUri.ToAbsoluteUri(uri)));
			if (site == null)
			{
				throw new ArgumentOutOfRangeException("uri", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteForSpecifiedUri"));
			}
			string siteId = site.Id;

			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			uri = this.PrepareUriParameter(siteId, uri);

			return GetBreadCrumbByUriInternal(siteId, uri);
		}

		/// <summary>
		/// Finds the cached menu item that best matches a URI. The site folder is put back onto uri
		/// and uriPath before they are compared with item links. Only items wired into the site
		/// map, those with a Parent or Children, take part. An exact match (level 0) ends the
		/// search; otherwise the item with the smallest positive level wins, and on ties the first
		/// one found is kept.
		/// </summary>
		private BXPublicMenuItem SearchBreadCrumbItem(string uri, string uriPath, List<string> uriQuery, string siteId)
		{
			// search only for item that contains any link and any
			// ocurance level less than current minimal, thus, search altorithm search all breaddcrubs where this uri point to
			BXPublicMenuItem itemToReturn = null;
			int minimalLevel = int.MaxValue;
			bool breakSearch = false;
			if (!string.IsNullOrEmpty(systemSites[siteId]))
			{
				uri = systemSites[siteId] + uri;
				uriPath = systemSites[siteId] + uriPath;
			}

			foreach (KeyValuePair<string, UriInfo> menuTypeItems in menuItems[siteId])
			{
				foreach (KeyValuePair<string, BXUriItemCollection> items in menuTypeItems.Value)
				{
					if (items.Value.ItemCollection != null)
					{
						foreach (BXPublicMenuItem item in items.Value.ItemCollection)
						{
							if (item.Parent != null || item.Children != null)
							{
								string itemUri = item.InternalLinkRepresentation;
								int currentLevel = CheckUriEqualityLevel(uri, uriPath, uriQuery, itemUri);

								// an uri and a link equals
								if (currentLevel == 0)
								{
									itemToReturn = item;
									breakSearch = true;
									break;
								}

								// an uri and a link have site/path relationship (without querystring)
								if (currentLevel > 0 && currentLevel < minimalLevel)
								{
									itemToReturn = item;
									minimalLevel = currentLevel;
								}
							}
						}
					}
					if (breakSearch)
					{
						break;
					}
				}

				if (breakSearch)
				{
					break;
				}
			}
			return itemToReturn;
		}

		/// <summary>
		/// Builds the chain from the root to the page. GetSiteMap runs first because the search
		/// only considers items whose Parent or Children it has set. The site root, "" or
		/// default.aspx, gets the root item alone; any other URI follows the best match up its
		/// Parent links. An empty result falls back to the root item, and handlers may append more
		/// items at the end.
		/// </summary>
		private BXPublicMenuItem[] GetBreadCrumbByUriInternal(string siteId, string uri)
		{
			GetSiteMap(siteId);
			List<BXPublicMenuItem> breadCrumb = new List<BXPublicMenuItem>();

			if (uri == "" || string.Equals(uri, "default.aspx", StringComparison.OrdinalIgnoreCase))
			{
				// add page "default.aspx" as the first element
				BXPublicMenuItem item = new BXPublicMenuItem();
				item.Title = BXLoc.GetModuleMessage("main", "PublicMenu.RootItem.Title");
				item.Links.Add(systemSites[siteId]);
				breadCrumb.Add(item);
			}
			else
			{
				BXPublicMenuItem result = FindBreadCrumbItem(siteId, uri);
				if (result != null)
				{
					BXPublicMenuItem currentItem = result;

					while (currentItem != null)
					{
						// Items that link to the site folder are left out unless they have no
						// parent, so the root is kept while a top-level home item under it does
						// not repeat it. For example, item, then news, then root gives [item,
						// news, root], which is reversed to [root, news, item].
						if (!BXPath.EqualsWithSlashAndDefault(systemSites[siteId], currentItem.InternalLinkRepresentation) || currentItem.Parent == null)
						{
							breadCrumb.Add(currentItem);
						}
						// An item that is its own parent ends the walk instead of looping.
						if (currentItem != currentItem.Parent)
							currentItem = currentItem.Parent;
						else
							currentItem = null;
					}
					breadCrumb.Reverse();
				}
			}

			if (breadCrumb.Count == 0)
			{
				// add page "default.aspx" as the first element
				BXPublicMenuItem item = new BXPublicMenuItem();
				item.Title = BXLoc.GetModuleMessage("main", "PublicMenu.RootItem.Title");
				item.Links.Add(systemSites[siteId]);
				breadCrumb.Add(item);
			}

			LoadAdditionalBreadCrumbs(siteId, uri, breadCrumb);
			return breadCrumb.ToArray();
		}

		/// <summary>
		/// Sends ResolveAdditionalBreadCrumbs with the site id, the URI with its site folder put
		/// back, its "~/" virtual path without query, and the breadcrumb list itself. Every OK
		/// result that is a sequence of menu items is appended, in the order the results are
		/// enumerated.
		/// </summary>
		private void LoadAdditionalBreadCrumbs(string siteId, string uri, List<BXPublicMenuItem> items)
		{
			// make putting page to the cmmand handlers
			BXCommand command = new BXCommand("Nordenex.Main.ResolveAdditionalBreadCrumbs");
			command.Parameters.Add("siteId", siteId);

			//не удалять site!
			uri = systemSites[siteId] + uri;
			command.Parameters.Add("uri", uri);

			int index = uri.IndexOf('?');
			// For example, with folder "en/" and uri "news/?id=5", uri becomes "en/news/?id=5" and
			// the virtual path becomes "~/en/news/".
			string path = (index < 0) ? "~/" + uri : "~/" + uri.Remove(index);
			command.Parameters.Add("virtualPath", path);

			command.Parameters.Add("items", items);
			command.Send();

			foreach (BXCommandResult commandResult in command.CommandResultDictionary.Values)
			{
				if (commandResult.CommandResult == BXCommandResultType.Ok)
				{
					IEnumerable<BXPublicMenuItem> itemList = commandResult.Result as IEnumerable<BXPublicMenuItem>;
					if (itemList != null)
					{
						items.AddRange(itemList);
					}
				}
			}
		}

		/// <summary>
		/// Searches for the URI, then widens it step by step until an item matches: query
		/// parameters are dropped from the end one at a time, then path segments are dropped. For a
		/// path P with query "id=5&amp;p=2", the tries are P?id=5&amp;p=2, P?id=5 and P, then P cut
		/// at its last '/' again and again down to "", after which the search gives up with null.
		/// </summary>
		private BXPublicMenuItem FindBreadCrumbItem(string siteId, string uri)
		{
			string uriPath = uri;
			List<string> uriQuery = null;
			string uriQueryAsString = null;

			// erase query string from path and remember it
			int index = uri.IndexOf('?');
			if (index >= 0)
			{
				uriPath = BXUri.TrimEnd(uri.Substring(0, index));
				if (index + 1 < uri.Length)
				{
					uriQueryAsString = uri.Substring(index + 1);
					// Empty pieces are dropped from the list, so "a=1&&b=2" counts as two
					// parameters.
					uriQuery = new List<string>(uriQueryAsString.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries));
				}
			}

			BXPublicMenuItem result = SearchBreadCrumbItem(uri, uriPath, uriQuery, siteId);
			while (result == null)
			{
				// if uri is full path
				if (uri.Length == 0 && uriQuery == null)
				{
					break;
				}

				if (uriQuery != null)
				{
					// erase last item of query string
					if (uriQuery.Count > 0)
					{
						uriQuery.RemoveAt(uriQuery.Count - 1);
					}

					if (uriQuery.Count == 0)
					{
						uriQuery = null;
						uriQueryAsString = null;
					}
					else
					{
						// erase parameter from querystring
						int aliasIndex = uriQueryAsString.LastIndexOf('&');
						// Cuts the string before its last '&' and any '&' directly before that
						// one, which keeps it in step with the list: "a=1&&b=2" becomes "a=1".
						while (aliasIndex - 1 >= 0 && uriQueryAsString[aliasIndex - 1] == '&')
						{
							aliasIndex--;
						}
						uriQueryAsString = uriQueryAsString.Remove(aliasIndex);
					}

					uri = (!string.IsNullOrEmpty(uriQueryAsString)) ? uriPath + "?" + uriQueryAsString : uriPath;
				}
				else
				{
					// remove last part of uri
					int removeIndex = uriPath.LastIndexOf('/');
					// A path without a '/' becomes "", which is the last try.
					if (removeIndex >= 0)
					{
						uriPath = uriPath.Remove(removeIndex);
					}
					else
					{
						uriPath = "";
					}
					uri = uriPath;
				}
				result = SearchBreadCrumbItem(uri, uriPath, uriQuery, siteId);
			}

			return result;
		}


		#region Uri Operations

		/// <summary>
		/// Makes a URI app-relative, checks that it belongs to the site and cuts off the site
		/// folder, giving the form used as a cache key. Null throws ArgumentNullException, and a
		/// URI of another site throws ArgumentException.
		/// </summary>
		private string PrepareUriParameter(string siteId, string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			// подготовка url, чтобы проверить попадает ли он на сайт (сделать это можно путем сравнения имен сайтов)
			uri = BXUri.ToAppRelativeUri(uri);

			if (!CheckAndCutUriSite(ref uri, siteId))
			{
				throw new ArgumentException(BXLoc.GetModuleMessage("main", "PublicMenu.Exception.UriDoesntBelongToSite"), "uri");
			}

			return uri;
		}

		/// <summary>
		/// Decides by asking BXSite.GetCurrentSite for "~/" plus the URI without its query,
		/// together with the host of the current request, and then comparing ids ignoring case; a
		/// null URI gives false. Needs HttpContext.Current.
		/// </summary>
		private bool IsUriForSite(string relativeUri, string siteId)
		{
			if (relativeUri == null)
			{
				return false;
			}

			int queryIndex = relativeUri.IndexOf("?");
			if (queryIndex >= 0)
			{
				relativeUri = relativeUri.Substring(0, queryIndex);
			}

			BXSite site = BXSite.GetCurrentSite("~/" + relativeUri, HttpContext.Current.Request.Url.Host);
			return string.Equals(site.Id, siteId, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// On success the site folder is cut by its length, not by matching text: with folder
		/// "en/", "en/news/" becomes "news/", and "en/" or anything shorter becomes "". For a site
		/// at the root, whose folder is empty, the URI is left unchanged.
		/// </summary>
		private bool CheckAndCutUriSite(ref string relativeUri, string siteId)
		{
			if (!IsUriForSite(relativeUri, siteId))
			{
				return false; // if uri doesn't point to such site than nothing should be done
			}

			// cut site name at first slash
			string siteName = systemSites[siteId];
			if (!string.IsNullOrEmpty(siteName))
			{
				if (relativeUri.Length <= siteName.Length)
				{
					relativeUri = string.Empty;
				}
				else
				{
					relativeUri = relativeUri.Substring(siteName.Length);
				}
			}

			return true;
		}

		/// <summary>
		/// Scores how well an item link matches the requested URI: 0 means equal, -1 means no
		/// match, and a positive number counts the request's query parameters that the link does
		/// not name. Request "news?id=5&amp;p=2" scores 2 - 1 = 1 against link "news?id=5" and 2
		/// against link "news", so the link with the parameter wins in SearchBreadCrumbItem.
		/// </summary>
		private int CheckUriEqualityLevel(string uri, string uriPath, List<string> uriQuery, string itemUri)
		{
			// uri and item is equals
			if (BXUri.Equals(uri, itemUri))
			{
				return 0;
			}

			// A link that ends in a bare '?' is treated as having no query.
			int index = itemUri.IndexOf('?');
			if (index >= 0 && index + 1 == itemUri.Length)
			{
				// if querystring is empty we still can search and return result not now but later after all steps down
				itemUri = itemUri.Remove(index);
				index = -1;
			}

			// A link with a query needs a request that has a query and the same path, and each of
			// the link's parameters must appear as an exact string among the request's parameters.
			if (index >= 0)
			{
				if (uriQuery == null)
				{
					return -1;
				}

				string itemUriPath = BXUri.TrimEnd(itemUri.Remove(index));
				if (!BXPath.EqualsWithSlashAndDefault(itemUriPath, uriPath))
				{
					return -1;
				}

				string itemUriQueryAsString = itemUri.Substring(index + 1);
				string[] itemUriQuery = itemUriQueryAsString.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string parameter in itemUriQuery)
				{
					if (!uriQuery.Contains(parameter))
					{
						return -1;
					}
				}
				return uriQuery.Count - itemUriQuery.Length;
			}
			else
			{
				itemUri = BXUri.TrimEnd(itemUri);
				if (!BXPath.EqualsWithSlashAndDefault(itemUri, uriPath))
				{
					return -1;
				}
				// The same path with no query on the request counts as an exact match.
				if (uriQuery == null)
				{
					return 0;
				}
				return uriQuery.Count;
			}
		}
		#endregion

		#endregion

		#region Menu Types

		/// <summary>
		/// Метод, который получает все типы меню для сайта.
		/// </summary>
		/// <param name="siteId">Идентификатор сайта.</param>
		/// <returns>Список типов меню и их описаний.</returns>
		public static Dictionary<string, string> GetMenuTypes(string siteId)
		{
			return GetMenuTypes(siteId, false);
		}

		/// <summary>
		/// Метод, который получает все типы меню для сайта.
		/// </summary>
		/// <param name="siteId">Идентификатор сайта.</param>
		/// <param name="thisSiteOnly">Флаг, указывающий возвращать только типы меню, относящиеся только к указанному сайту.</param>
		/// <returns>Список типов меню и их описаний.</returns>
		public static Dictionary<string, string> GetMenuTypes(string siteId, bool thisSiteOnly)
		{
			// Keys ignore case, so a site entry replaces a global one that differs from it only in
			// case. Global values are read unless thisSiteOnly is set together with a site id.
			// Site values are read for any non-empty id and overwrite global ones with the same
			// key. An option that does not deserialize to a dictionary is ignored, and an
			// exception while copying entries, for example from a null value, keeps the entries
			// copied before it.
			Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
			if (!thisSiteOnly || string.IsNullOrEmpty(siteId))
			{
				string serializedValue = BXOptionManager.GetOptionString("main", "MenuTypes", string.Empty);
				if (!string.IsNullOrEmpty(serializedValue))
				{
					try	//this CAN be not dictionary!
					{
					IDictionary dictionary = BXSerializer.Deserialize(serializedValue) as IDictionary;
					if (dictionary != null)
					{
						foreach (DictionaryEntry entry in dictionary)
						{
							result[entry.Key.ToString()] = entry.Value.ToString();
						}
					}
				}
					catch { }
				}
			}

			if (!string.IsNullOrEmpty(siteId))
			{
				string serializedValue = BXOptionManager.GetOptionString("main", "MenuTypes", string.Empty, siteId);
				if (!string.IsNullOrEmpty(serializedValue))
				{
					try	//this CAN be not dictionary!
					{
					IDictionary dictionary = BXSerializer.Deserialize(serializedValue) as IDictionary;
					if (dictionary != null)
					{
						foreach (DictionaryEntry entry in dictionary)
						{
							result[entry.Key.ToString()] = entry.Value.ToString();
						}
					}
				}
					catch { }
			}
			}

			return result;
		}

		/// <summary>
		/// Метод, который сохраняет типы меню для сайта.
		/// </summary>
		/// <param name="siteId">Идентификатор сайта.</param>
		/// <param name="menuItems">Коллекция типов меню и их описаний.</param>
		public static void SetMenuTypes(string siteId, IEnumerable<KeyValuePair<string, string>> menuItems)
		{
			// Later pairs overwrite earlier ones with the same key, ignoring case, and null input
			// stores an empty dictionary. An empty site id is passed to the option store as null.
			Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
			if (menuItems != null)
			{
				foreach (KeyValuePair<string, string> items in menuItems)
				{
					dictionary[items.Key] = items.Value;
				}
			}
			BXOptionManager.SetOptionString("main", "MenuTypes", BXSerializer.Serialize(dictionary), string.IsNullOrEmpty(siteId) ? null : siteId);
			// RefreshSettings rebuilds the site and type lists and drops every cached menu and
			// site map, along with the site-map settings.
			BXPublicMenu.Menu.RefreshSettings();
		}

		/// <summary>
		/// Возвращает заголовок для типа меню.
		/// </summary>
		/// <param name="siteId">Идентификатор сайта.</param>
		/// <param name="typeId">Идентификатор типа.</param>
		/// <returns>Заголовок типа меню.</returns>
		public static string GetMenuTitle(string siteId, string typeId)
		{
			// An unknown type comes back as its own id.
			Dictionary<string, string> menuTypes = GetMenuTypes(siteId);
			if (!menuTypes.ContainsKey(typeId))
			{
				return typeId;
			}
			return menuTypes[typeId];
		}

		#endregion

		/// <summary>
		/// Starting limit for ClearOldRecords, restored by RefreshSettings.
		/// </summary>
		private const int DefaultMaxNumberOfRecords = 1000;
		/// <summary>
		/// A private object key cannot collide with the string keys that other code puts in
		/// HttpContext.Items.
		/// </summary>
		private static readonly object CurrentUrlsKey = new object();
		/// <summary>
		/// Per-request list of URLs, created on first access in a request and kept in
		/// HttpContext.Items. It starts with the current URL from BXSefUrlManager, URL-decoded and
		/// made app-relative, together with the request's query collection; AddCurrentSelectedUrl
		/// appends more.
		/// </summary>
		internal static List<BXPublicMenuCurrentUrlInfo> CurrentUrls
		{
			get
			{
				if (HttpContext.Current.Items.Contains(CurrentUrlsKey))
					return (List<BXPublicMenuCurrentUrlInfo>)HttpContext.Current.Items[CurrentUrlsKey];

				var result = new List<BXPublicMenuCurrentUrlInfo>
					{
						new BXPublicMenuCurrentUrlInfo
						{
							VirtualPath = VirtualPathUtility.ToAppRelative(HttpUtility.UrlDecode(BXSefUrlManager.CurrentUrl.AbsolutePath)),
							Query = HttpContext.Current.Request.QueryString
						}
					};
				HttpContext.Current.Items[CurrentUrlsKey] = result;
				return result;
			}
		}

		/// <summary>
		/// Appends a URL to this request's list; query may be null.
		/// </summary>
		public void AddCurrentSelectedUrl(string virtualPath, NameValueCollection query)
		{
			if (virtualPath == null)
				throw new ArgumentNullException("virtualPath");

			CurrentUrls.Add(new BXPublicMenuCurrentUrlInfo
			{
				VirtualPath = virtualPath,
				Query = query
			});
		}

		public void AddCurrentSelectedUrl(string virtualPathAndQuery)
		{
			if (virtualPathAndQuery == null)
				throw new ArgumentNullException("virtualPath");

			string virtualPath;
			NameValueCollection querystring;

			// Splits at the first '?'. "?a=1" gives an empty path and a parsed query, "news/?a=1"
			// gives "news/" and a=1, "news/?" gives "news/" with a null query, and a string
			// without '?' is all path with a null query.
			int queryStartPos = virtualPathAndQuery.IndexOf('?');
			if (queryStartPos == 0)
			{
				virtualPath = string.Empty;
				querystring = queryStartPos + 1 == virtualPathAndQuery.Length ?
					null : HttpUtility.ParseQueryString(virtualPathAndQuery.Substring(queryStartPos + 1));
			}
			else if (queryStartPos > 0)
			{
				virtualPath = virtualPathAndQuery.Remove(queryStartPos);
				querystring = queryStartPos + 1 == virtualPathAndQuery.Length ?
					null : HttpUtility.ParseQueryString(virtualPathAndQuery.Substring(queryStartPos + 1));
			}
			else
			{
				virtualPath = virtualPathAndQuery;
				querystring = null;
			}

			CurrentUrls.Add(new BXPublicMenuCurrentUrlInfo
			{
				VirtualPath = virtualPath,
				Query = querystring
			});
		}

		/// <summary>
		/// Метод, который сохраняет в указанный файл типа .menu публичного меню коллекцию элементов.
		/// </summary>
		/// <param name="path">Путь к папке в которую будет прозводится запись файла типа .menu.</param>
		/// <param name="menuType">Тип меню.</param>
		/// <param name="items">Коллекция элементов публичного меню.</param>
		public void Save(string path, string menuType, IEnumerable<BXPublicMenuItem> items)
		{
			// Validates the items, site, menu type and folder before anything is written.
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}

			// The items are copied so that sorting leaves the caller's sequence in its original
			// order.
			List<BXPublicMenuItem> sortedItems = new List<BXPublicMenuItem>(items);

			// The first site returned for the path is the one used.
			List<BXSite> site = BXSite.GetSitesForPath(BXPath.ToVirtualRelativePath(path));
			if (site.Count == 0)
			{
				throw new ArgumentOutOfRangeException("path", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteForSpecifiedUri"));
			}
			BXSite _site = site[0];
			string siteId = _site.Id;

			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			if (!systemMenuTypes[siteId].Contains(menuType))
			{
				throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
			}

			string folderPath = BXPath.ToPhysicalPath(path);
			if (!Directory.Exists(folderPath))
			{
				throw new ArgumentException(BXLoc.GetModuleMessage("main", "PublicMenu.Exception.SpecifiedFolderDoesntExist"), "path");
			}

			// The cache entry for this folder and type is cleared before the file is rewritten.
			string fileName = BXPath.Combine(folderPath, string.Format("{0}.menu", menuType));

			// make apropriate changes for cache system
			this.ClearMenu(fileName);

			// sort before putting to the file
			sortedItems.Sort(itemSortComparer);

			// write item collection in .menu file
			XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
			// The file is written in the configured default encoding and indented with tabs;
			// XmlWriter.Create replaces an existing file.
			xmlWriterSettings.Encoding = BXConfigurationUtility.DefaultEncoding;
			xmlWriterSettings.Indent = true;
			xmlWriterSettings.IndentChars = "\t";
			using (XmlWriter xmlWriter = XmlWriter.Create(fileName, xmlWriterSettings))
			{
				xmlWriter.WriteStartDocument();
				SaveXml(xmlWriter, sortedItems);
			}
		}

		/// <summary>
		/// Метод, который считывает и возвращает из указанного файла типа .menu публичного меню коллекцию элементов.
		/// </summary>
		/// <param name="path">Путь к папке содержащей файл типа .menu.</param>
		/// <param name="menuType">Тип меню.</param>
		/// <returns>Коллекция элементов публичного меню.</returns>
		public BXPublicMenuItemCollection Load(string path, string menuType)
		{
			// Reads without touching the cache or validating the site. A missing file gives an
			// empty collection whose MenuFilePath still names the file, so a caller can fill it
			// and save it.
			string rightName = BXPath.Combine(path, menuType + ".menu");
			string menuFileName = BXPath.ToPhysicalPath(rightName);

			BXPublicMenuItemCollection result;
			if (File.Exists(menuFileName))
			{
				result = LoadInternal(rightName, menuFileName);
			}
			else
			{
				// return an empty menu collection point if a such file menu doesn't exist
				result = new BXPublicMenuItemCollection();
				result.MenuFilePath = rightName;
			}

			return result;
		}

		/// <summary>
		/// Метод, который считывает из файла типа .menu публичного меню коллекцию элементов.
		/// </summary>
		/// <param name="reader"></param>
		/// <returns>Коллекция элементов публичного меню.</returns>
		public static BXPublicMenuItemCollection LoadXml(XmlReader reader)
		{
			// Reads the .menu format that SaveXml writes. It moves to the root element and reads
			// until that element closes. Each menuitem element starts a new item and stores the
			// previous one, and the last item is added after the loop. Child elements are matched
			// by name, ignoring case, at any depth, so link elements inside links are found. The
			// result is sorted.
			BXPublicMenuItemCollection itemCollection = new BXPublicMenuItemCollection();
			BXPublicMenuItem item = null;

			// navigate to the root node
			while (reader.NodeType != XmlNodeType.Element)
			{
				reader.Read();
			}

			string rootNodeName = reader.Name;

			if (!reader.IsEmptyElement)
			{
				while (reader.Read())
				{
					// stop read when current element is root and node is closed
					if (reader.NodeType == XmlNodeType.EndElement && reader.Name == rootNodeName)
					{
						break;
					}

					if (reader.NodeType == XmlNodeType.Element)
					{
						// read attribute
						switch (reader.Name.ToLower())
						{
							case "menuitem":
								if (item != null)
								{
									itemCollection.Add(item);
								}
								item = new BXPublicMenuItem();
								break;
							case "title":
								item.Title = reader.ReadString();
								break;
							case "sort":
								// int.Parse throws FormatException on a sort value that is not an
								// integer.
								item.Sort = int.Parse(reader.ReadString());
								break;
							case "condition":
								item.Condition = reader.GetAttribute("value");
								// Enum.Parse without ignoreCase needs the exact name of a
								// ConditionType member, and a missing type attribute throws
								// ArgumentNullException.
								item.ConditionType = (ConditionType)Enum.Parse(typeof(ConditionType), reader.GetAttribute("type"));
								break;
							case "parameter":
								item.ParamName = reader.GetAttribute("name");
								item.ParamValue = reader.GetAttribute("value");
								break;
							case "link":
								// Links are trimmed and lose their leading slashes and
								// backslashes, the same form SaveXml writes.
								item.Links.Add(reader.ReadString().Trim().TrimStart('/', '\\'));
								break;
						}
					}
				}
			}

			// Moves past the root's end tag so the reader is positioned beyond the menu.
			reader.Read();
			if (item != null)
			{
				itemCollection.Add(item);
			}

			itemCollection.Sort(itemSortComparer);

			return itemCollection;
		}

		/// <summary>
		/// Метод, который сохраняет в файл типа .menu публичного меню коллекцию элементов.
		/// </summary>
		/// <param name="writer">Поток xml-текста на запись.</param>
		/// <param name="items">Коллекция элементов публичного меню.</param>
		public static void SaveXml(XmlWriter writer, IEnumerable<BXPublicMenuItem> items)
		{
			// Writes each item as a menuitem element holding a title, a sort value, an optional
			// parameter, a condition and a links list. The parameter is written only when
			// ParamValue is non-empty, while the condition is always written.
			writer.WriteStartElement("menu");
			string trimmedLink;
			foreach (BXPublicMenuItem item in items)
			{
				writer.WriteStartElement("menuitem");

				// write title attribute
				writer.WriteStartElement("title");
				writer.WriteString(item.Title);
				writer.WriteEndElement();

				// write sort attribute
				writer.WriteStartElement("sort");
				writer.WriteString(item.Sort.ToString());
				writer.WriteEndElement();

				// write parameter attribute
				if (!string.IsNullOrEmpty(item.ParamValue) && !string.IsNullOrEmpty(item.ParamValue))
				{
					writer.WriteStartElement("parameter");
					writer.WriteAttributeString("name", item.ParamName);
					writer.WriteAttributeString("value", item.ParamValue);
					writer.WriteEndElement();
				}

				// write condition attribute
				writer.WriteStartElement("condition");
				writer.WriteAttributeString("type", item.ConditionType.ToString());
				writer.WriteAttributeString("value", item.Condition);
				writer.WriteEndElement();

				// write link attributes
				writer.WriteStartElement("links");
				foreach (string link in item.Links)
				{
					if (link != null)
					{
						// Each non-null link is trimmed and stripped of leading slashes and
						// backslashes, and then made app-relative unless it is absolute. If
						// GetUriType or the conversion throws, as it can on script text, the
						// trimmed link is written as it is.
						trimmedLink = link.Trim().TrimStart('/', '\\');

						// tryparsing of link is added, because it can be something like this: JavaScript:{page=document.form.page;document.form.page.value='prodlist.aspx?CATEGORY_ID=5';page.form.submit();}
						try
						{
							if (BXUri.GetUriType(link) != BXUriType.Absolute)
							{
								// remember link as relative
								trimmedLink = BXUri.ToAppRelativeUri(trimmedLink);
							}
						}
						catch { }

						writer.WriteStartElement("link");
						writer.WriteString(trimmedLink);
						writer.WriteEndElement();
					}
				}

				// Closes links, then menuitem.
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Метод, который удаляет из указанного файла типа .menu коллекцию элементов.
		/// </summary>
		/// <param name="path">Путь к папке содержащей файл типа .menu.</param>
		public void Delete(string path, string menuType)
		{
			// Applies the same validation as Save. The file is cleared from the cache and deleted
			// only when it exists; otherwise nothing happens.
			List<BXSite> site = BXSite.GetSitesForPath(BXPath.ToVirtualRelativePath(path));
			if (site.Count == 0)
			{
				throw new ArgumentOutOfRangeException("path", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteForSpecifiedUri"));
			}
			BXSite _site = site[0];
			string siteId = _site.Id;

			if (string.IsNullOrEmpty(siteId))
			{
				throw new ArgumentNullException("siteId");
			}

			if (!systemSites.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));
			}

			if (!systemMenuTypes.ContainsKey(siteId))
			{
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			}

			if (!systemMenuTypes[siteId].Contains(menuType))
			{
				throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
			}

			string folderPath = BXPath.ToPhysicalPath(path);
			if (!Directory.Exists(folderPath))
			{
				throw new ArgumentException(BXLoc.GetModuleMessage("main", "PublicMenu.Exception.SpecifiedFolderDoesntExist"), "path");
			}

			string fileName = BXPath.Combine(folderPath, string.Format("{0}.menu", menuType));

			if (BXSecureIO.FileExists(fileName))
			{
				// make apropriate changes for cache system
				this.ClearMenu(fileName);
				// The cache entry was cleared just before this, so the next lookup goes to
				// handlers or the parent folder.
				BXSecureIO.FileDelete(fileName);
			}
		}
	}
}
