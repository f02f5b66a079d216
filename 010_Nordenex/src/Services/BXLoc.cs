/*
 * Serves localized text for the web application from a single lazily created instance that holds
 * one Locale per loaded language. The locale list comes from the active BXLanguage records, or
 * from subfolders of the lang resource folder if that query throws. Each request's locale is
 * resolved once and cached in HttpContext.Items, and the session keeps a CultureInfo that is
 * rebuilt when the locale changes. A message lookup first maps the requested locale onto a loaded
 * one, then walks a per-locale tree of nodes built from resource files on first use, falling back
 * through ancestor nodes and then to the locale picked for "en".
 */
using System;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web.UI;
using Nordenex.Activation;
using Nordenex.DataLayer;

namespace Nordenex.Services
{
	/// <summary>
	/// Process-wide localization service: finds installed locales, resolves the locale and culture
	/// for each request, and serves messages from resource files under ~/nordenex.
	/// </summary>
	public class BXLoc
	{
		const string GlobalPrefix = "";
		const string DefaultResFileName = "include.lang";
		const string LocalResFolder = "lang";

		const string ConfigRoot = "BXLocalization";
		const string LocalesNodeName = "locales";
		const string LocaleNodeName = "locale";
		const string DefaultLocaleAttribute = "default";
		const string AddLocaleNode = "add";

		/// <summary>
		/// When this is true, a missing message comes back as a "&lt;##locale.name##&gt;" marker
		/// instead of the "en" fallback or an empty string.
		/// </summary>
		const bool debugMode = false;

		/// <summary>
		/// Set only by the static constructor and only when running under ASP.NET hosting;
		/// otherwise they stay null. All are lowercased physical paths.
		/// </summary>
		private static readonly string RootPath;
		private static readonly string GlobalResPath;
		private static readonly string ComponentsPath;
		private static readonly string ModulesPath;
		private static readonly string TemplatesPath;

		private List<string> locales = new List<string>();
		private Dictionary<string, Locale> localeData = new Dictionary<string, Locale>();
		private string defaultLocale;

		/// <summary>
		/// A private object key in HttpContext.Items, so no string key used elsewhere can collide
		/// with the cached per-request locale.
		/// </summary>
		static readonly object CurrentLocaleKey = new object();
		static object lockObject = new object();
		static BXLoc current = null;
		/// <summary>
		/// Double-checked creation: the outer test skips the lock once the instance exists, and the
		/// inner test stops two threads that both saw null from each building one. The same
		/// lockObject also serializes RefreshLoc.
		/// </summary>
		internal static BXLoc Current
		{
			get
			{
				if (current == null)
				{
					lock (lockObject)
					{
						if (current == null)
						{
							current = new BXLoc();
						}
					}
				}
				return current;
			}
		}

		static BXLoc()
		{
			if (HostingEnvironment.IsHosted)
			{
				RootPath = HostingEnvironment.MapPath("~/nordenex/").ToLower();
				GlobalResPath = HostingEnvironment.MapPath("~/nordenex/lang/").ToLower();
				ComponentsPath = HostingEnvironment.MapPath("~/nordenex/components/").ToLower();
				ModulesPath = HostingEnvironment.MapPath("~/nordenex/modules/").ToLower();
				TemplatesPath = HostingEnvironment.MapPath("~/nordenex/templates/").ToLower();
			}
		}

		private BXLoc()
		{
			ReloadLocales();
		}

		/// <summary>
		/// Resolution order on a request: the value already cached for this request, then the
		/// current site's language for paths outside the resource root prefix, then the "lang"
		/// query-string value, then the session "locale" entry, then DefaultLocale. For example, an
		/// admin-page request with ?lang=de and nothing cached yields "de". The result is not
		/// checked against the installed locales here; FindAcceptableLocale does that at lookup
		/// time. With no HttpContext the default locale is returned and nothing is cached.
		/// </summary>
		private string CurrentLocaleInternal
		{
			get
			{
				HttpContext context = HttpContext.Current;
				if (context != null)
				{
					string locale = (string)context.Items[CurrentLocaleKey];
					if (locale != null)
						return locale;
					// The path is URL-decoded before the "~/nordenex/" prefix test, so an encoded
					// form of the prefix is still matched.
					string currentPath = VirtualPathUtility.ToAppRelative(HttpUtility.UrlDecode(context.Request.Url.AbsolutePath));
					if (!currentPath.StartsWith("~/nordenex/", StringComparison.OrdinalIgnoreCase) && BXSite.Current != null)
					{
						locale = BXSite.Current.TextEncoder.Decode(BXSite.Current.LanguageId);
					}
					else if (!string.IsNullOrEmpty(context.Request.QueryString[LocalResFolder]))
					{
						locale = context.Request.QueryString[LocalResFolder];
					}
					else if (context.Session != null && context.Session["locale"] != null)
					{
						locale = context.Session["locale"].ToString();
					}
					else
					{
						locale = DefaultLocale;
					}
					context.Items[CurrentLocaleKey] = locale;
					return locale;
				}
				return DefaultLocale;
			}
			// Affects only the current request, through the Items cache; with no HttpContext the
			// value is dropped.
			set
			{
				HttpContext context = HttpContext.Current;
				if (context != null)
				{
					context.Items[CurrentLocaleKey] = value;
				}
			}
		}

		/// <summary>
		/// The session stores the culture together with the locale it was built for. When no locale
		/// is stored, or it differs case-insensitively from the current locale, the culture is
		/// rebuilt from the matching BXLanguage, or en-US if there is none, and both session
		/// entries are rewritten. Without a request or a session the invariant culture is returned.
		/// </summary>
		private CultureInfo CurrentCultureInternal
		{
			get
			{
				HttpContext context = HttpContext.Current;
				if (context == null || context.Session == null)
					return CultureInfo.InvariantCulture;
				HttpSessionState session = context.Session;
				string locale = (string)session["cultureLocale"];
				CultureInfo culture = (CultureInfo)session["culture"];
				if (string.IsNullOrEmpty(locale) || !string.Equals(locale, CurrentLocaleInternal, StringComparison.OrdinalIgnoreCase))
				{
					session["cultureLocale"] = locale = CurrentLocaleInternal;
					BXLanguage lang = BXLanguage.GetById(locale);
					session["culture"] = culture = lang == null ? new CultureInfo("en-US") : lang.GetCultureInfo();
				}
				return culture;
			}
		}

		private void ReloadLocales()
		{
			// Both collections are cleared before loading, so a reload never mixes old and new
			// entries. defaultLocale is not cleared here and keeps its old value only while that
			// locale is still loaded.
			locales.Clear();
			localeData.Clear();
			if (HostingEnvironment.IsHosted)
			{
				try
				{
					// Only active languages are loaded; the one flagged Default becomes
					// defaultLocale, and if several are flagged the last one read wins.
					foreach (BXLanguage lang in BXLanguage.GetList(new BXFilter(new BXFilterItem(BXLanguage.Fields.Active, BXSqlFilterOperators.Equal, true)), null))
					{
						locales.Add(lang.Id);
						localeData[lang.Id] = new Locale(lang.Id);
						if (lang.Default)
							defaultLocale = lang.Id;
					}
				}
				catch
				{
					// Any exception discards the partly loaded entries before the folder scan
					// runs, so the two sources never mix.
					locales.Clear();
					localeData.Clear();
					//old style
					ReloadLocales2();
				}

			}
			// If no default was found, or the old one is no longer loaded, the first loaded locale
			// becomes the default; with no locales at all defaultLocale keeps whatever value it
			// had.
			if ((defaultLocale == null || !localeData.ContainsKey(defaultLocale)) && locales.Count > 0)
				defaultLocale = locales[0];
		}

		private void ReloadLocales2()
		{
			// A subfolder of ~/nordenex/lang counts as a locale only if it holds language.config.
			// Its lowercased name is the id, and "en" becomes the default when present.
			DirectoryInfo resDir = new DirectoryInfo(HostingEnvironment.MapPath("~/nordenex/lang"));
			foreach (DirectoryInfo child in resDir.GetDirectories())
			{
				if (System.IO.File.Exists(Path.Combine(child.FullName, "language.config")))
				{
					string lng = child.Name.ToLowerInvariant();
					locales.Add(lng);
					localeData[lng] = new Locale(lng);
					if (lng == "en")
					{
						defaultLocale = lng;
					}
				}
			}
		}

		/// <summary>
		/// Reloads under lockObject; readers of locales and localeData do not take this lock.
		/// </summary>
		internal static void RefreshLoc()
		{
			lock (lockObject)
			{
				Current.ReloadLocales();
			}
		}

		/// <summary>
		/// Maps a requested id onto a loaded locale. Null or empty gives the default. Otherwise the
		/// id is trimmed and lowercased and returned if installed. For a two-letter id such as " DE
		/// ", "de" is tried as a prefix: first of the default locale, then of each installed id in
		/// list order, so with "de-at" installed it returns "de-at". Any other unknown id, such as
		/// "fr-ca", falls back to the default.
		/// </summary>
		private string FindAcceptableLocale(string locale)
		{
			if (string.IsNullOrEmpty(locale))
				return defaultLocale;
			locale = locale.Trim().ToLower();
			if (locales.Contains(locale))
				return locale;
			if (locale.Length == 2)
			{
				if (defaultLocale.StartsWith(locale.ToLower()))
					return defaultLocale;
				foreach (string loc in locales)
				{
					if (loc.StartsWith(locale.ToLower()))
						return loc;
				}
			}
			return defaultLocale;
		}

		private string GetMessageInternal(TemplateControl sender, string name, bool nullIfNotFound)
		{
			return GetMessageInternal(sender.AppRelativeVirtualPath, name, nullIfNotFound);
		}

		private string GetMessageInternal(string locale, TemplateControl sender, string name, bool nullIfNotFound)
		{
			return GetMessageInternal(locale, sender.AppRelativeVirtualPath, name, nullIfNotFound);
		}

		/// <summary>
		/// On a miss, nullIfNotFound returns null at once. Otherwise, debug mode returns a marker;
		/// if not, the lookup is repeated in the locale FindAcceptableLocale picks for "en", unless
		/// that is the locale just searched. For example, a miss in "de" with "en" installed
		/// returns the "en" text, or an empty string if "en" lacks it too.
		/// </summary>
		private string GetMessageInternal(string locale, string filePath, string name, bool nullIfNotFound)
		{
			locale = FindAcceptableLocale(locale);
			string message = localeData[locale].GetMessage(filePath, name);
			if (message != null || nullIfNotFound)
				return message;
			if (this.IsDebugMode)
				return string.Format("<##{0}.{1}##>", locale, name);
			string defLocale = FindAcceptableLocale("en");
			if (!string.Equals(locale, defLocale, StringComparison.InvariantCultureIgnoreCase))
			{
				return localeData[defLocale].GetMessage(filePath, name) ?? string.Empty;
			}
			return string.Empty;
		}

		private string GetMessageInternal(string filePath, string name, bool nullIfNotFound)
		{
			return GetMessageInternal(CurrentLocale, filePath, name, nullIfNotFound);
		}

		private string GetModuleMessageInternal(string locale, string moduleName, string name, bool nullIfNotFound)
		{
			// The trailing slash leaves an empty last path segment, so the leaf node reads files
			// named ".lang" while its parent node for the module folder reads include.lang; a miss
			// on the leaf then falls back to that parent's messages.
			string filePath = string.Format("~/nordenex/modules/{0}/", moduleName);
			locale = FindAcceptableLocale(locale);
			string message = localeData[locale].GetMessage(filePath, name);
			if (message != null || nullIfNotFound)
				return message;
			if (this.IsDebugMode)
				return string.Format("<##{0}.{1}##>", locale, name);
			string defLocale = FindAcceptableLocale("en");
			if (!string.Equals(locale, defLocale, StringComparison.InvariantCultureIgnoreCase))
			{
				return localeData[defLocale].GetMessage(filePath, name) ?? string.Empty;
			}
			return string.Empty;
		}

		private string GetModuleMessageInternal(string moduleName, string name, bool nullIfNotFound)
		{
			return GetModuleMessageInternal(CurrentLocale, moduleName, name, nullIfNotFound);
		}

		private Dictionary<string, string> GetMessagesInternal(string locale, string filePath)
		{
			locale = FindAcceptableLocale(locale);
			// Returns null when the node for this path loaded no messages.
			return localeData[locale].GetMessages(filePath);
		}

		#region public members
		/// <summary>
		/// Handles the PostAcquireRequestState event of the HttpApplication
		/// </summary>
		internal static void HandlePostAcquireRequestState(object source, EventArgs e)
		{
			// Runs the activation check before choosing the culture. Public pages with a current
			// site take the site's culture; otherwise the session-cached culture from
			// CurrentCultureInternal is used.
			HttpContext context = HttpContext.Current;
			HttpRequest req = context.Request;
			LicenseManager.ActivateRequest(context.Request, context.Response);
			string currentPath = VirtualPathUtility.ToAppRelative(HttpUtility.UrlDecode(req.Url.AbsolutePath));
			CultureInfo culture = null;
			// Public pages take the site culture; admin pages under ~/nordenex/ and requests with
			// no site use the session culture instead.
			if (!currentPath.StartsWith("~/nordenex/", StringComparison.OrdinalIgnoreCase))
			{
				BXSite site = BXSite.Current;
				if (site != null)
				{
					culture = site.GetCultureInfo();
				}
			}
			if (culture == null)
				culture = Current.CurrentCultureInternal;
			try
			{
				// If the culture cannot be assigned and the setter throws NotSupportedException,
				// the thread keeps its previous culture.
				Thread.CurrentThread.CurrentCulture = culture;
			}
			catch (NotSupportedException)
			{

			}
		}

		public static BXLoc Instance
		{
			get
			{
				return Current;
			}
		}

		/// <summary>
		/// List of installed locales
		/// </summary>
		public static ReadOnlyCollection<string> Locales
		{
			get
			{
				// AsReadOnly wraps the live list, so a later reload shows through to callers that
				// hold the collection.
				return Current.locales.AsReadOnly();
			}
		}

		/// <summary>
		/// Gets the default locale
		/// </summary>
		public static string DefaultLocale
		{
			get
			{
				return Current.defaultLocale;
			}
		}

		/// <summary>
		/// Gets the current locale.
		/// </summary>
		public static string CurrentLocale
		{
			get
			{
				return Current.CurrentLocaleInternal;
			}
			set
			{
				Current.CurrentLocaleInternal = value;
			}
		}

		/// <summary>
		/// Gets the current culture.
		/// </summary>
		public static CultureInfo CurrentCulture
		{
			get { return Current.CurrentCultureInternal; }
		}

		public static string GetMessage(TemplateControl control, string id)
		{
			return Current.GetMessageInternal(control, id, false);
		}

		public static string GetMessage(string virtualPath, string id)
		{
			return Current.GetMessageInternal(virtualPath, id, false);
		}

		public static string GetMessage(string locale, string virtualPath, string id)
		{
			return Current.GetMessageInternal(locale, virtualPath, id, false);
		}

		public static string GetMessage(TemplateControl control, string id, bool nullIfNotFound)
		{
			return Current.GetMessageInternal(control, id, nullIfNotFound);
		}

		public static string GetMessage(string locale, TemplateControl control, string id, bool nullIfNotFound)
		{
			return Current.GetMessageInternal(locale, control, id, nullIfNotFound);
		}

		public static string GetMessage(string virtualPath, string id, bool nullIfNotFound)
		{
			return Current.GetMessageInternal(virtualPath, id, nullIfNotFound);
		}

		public static string GetMessage(string locale, string virtualPath, string id, bool nullIfNotFound)
		{
			return Current.GetMessageInternal(locale, virtualPath, id, nullIfNotFound);
		}

		public static string GetModuleMessage(string moduleId, string id)
		{
			return Current.GetModuleMessageInternal(moduleId, id, false);
		}

		public static string GetModuleMessage(string locale, string moduleId, string id)
		{
			return Current.GetModuleMessageInternal(locale, moduleId, id, false);
		}

		public static string GetModuleMessage(string moduleId, string id, bool nullIfNotFound)
		{
			return Current.GetModuleMessageInternal(moduleId, id, nullIfNotFound);
		}

		public static string GetModuleMessage(string locale, string moduleId, string id, bool nullIfNotFound)
		{
			return Current.GetModuleMessageInternal(locale, moduleId, id, nullIfNotFound);
		}

		public static Dictionary<string, string> GetMessages(string locale, string virtualPath)
		{
			return Current.GetMessagesInternal(locale, virtualPath);
		}

		public static Dictionary<string, string> GetMessages(string virtualPath)
		{
			return Current.GetMessagesInternal(CurrentLocale, virtualPath);
		}


		/// <summary>
		/// Removing both entries forces the next CurrentCulture read to rebuild the culture from
		/// the current locale.
		/// </summary>
		public static void ResetCultureCache()
		{
			HttpSessionState session = null;
			if (HttpContext.Current == null || (session = HttpContext.Current.Session) == null)
				return;
			session.Remove("cultureLocale");
			session.Remove("culture");
		}

		public bool IsDebugMode
		{
			get
			{
				return debugMode;
			}
		}
		#endregion

		#region Locale definition
		/// <summary>
		/// One instance per locale id. Nodes mirror the segments of virtual paths below the
		/// resource root, and leaves caches the node built for each exact path string.
		/// </summary>
		class Locale
		{
			class LocNode
			{
				/// <summary>
				/// Nearest ancestor that loaded at least one message, so fallback lookups skip
				/// folders that have no resource entries.
				/// </summary>
				private LocNode optimizedParent;
				private Dictionary<string, LocNode> nodes;
				private Dictionary<string, string> messages;

				public Dictionary<string, LocNode> Children
				{
					get
					{
						if (nodes == null)
							nodes = new Dictionary<string, LocNode>(StringComparer.InvariantCultureIgnoreCase);
						return nodes;
					}
				}

				/// <summary>
				/// Gets the optimized parent - parent with non-empty messages
				/// </summary>
				public LocNode OptimizedParent
				{
					get
					{
						return optimizedParent;
					}
				}

				public bool IsEmpty
				{
					get
					{
						return messages == null;
					}
				}

				/// <summary>
				/// optimizedParent is fixed here from the parent's messages, so a parent must be
				/// fully loaded before its children are built; LoadNode builds from the root
				/// downward.
				/// </summary>
				public LocNode(string virtualPath, Locale locale, LocNode parent, bool directory)
				{
					if (parent != null)
					{
						if (parent.messages != null && parent.messages.Count > 0)
							optimizedParent = parent;
						else
							optimizedParent = parent.optimizedParent;
					}
					// A directory node reads include.lang inside the folder, and a file node reads
					// the file name plus ".lang"; for example, ~/nordenex/a/b.aspx becomes
					// ~/nordenex/a/b.aspx.lang.
					virtualPath = (directory) ? VirtualPathUtility.AppendTrailingSlash(virtualPath) + BXLoc.DefaultResFileName : virtualPath + ".lang";
					string[] pathToks = virtualPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
					string separator = Path.DirectorySeparatorChar.ToString();
					string path = HostingEnvironment.ApplicationPhysicalPath;
					// Walks the folders from the root down. At each level the remaining path is
					// looked up under that folder's lang/<locale> subfolder. For example, for
					// ~/nordenex/a/b.aspx.lang it reads nordenex/lang/<id>/a/b.aspx.lang and then
					// nordenex/a/lang/<id>/b.aspx.lang. Later, deeper files override keys from
					// earlier ones.
					for (int i = 2; i < pathToks.Length; ++i)
					{
						path = Path.Combine(path, pathToks[i - 1]);
						string fileName = string.Join(separator, pathToks, i, pathToks.Length - i);
						string langPath = Path.Combine(Path.Combine(path, locale.physicalSubPath), fileName);
						using (BXResourceFile resFile = new BXResourceFile(Nordenex.IO.BXPath.MatchCase(langPath)))
						{
							// A resource file with no entries is skipped, so a node whose files
							// are all empty keeps messages null and counts as empty.
							if (resFile.Count == 0)
								continue;
							if (messages == null)
								messages = new Dictionary<string, string>(resFile.Count, StringComparer.InvariantCultureIgnoreCase);
							foreach (KeyValuePair<string, string> kvp in resFile)
							{
								messages[kvp.Key] = kvp.Value;
							}
						}
					}
				}

				public string GetMessage(string id)
				{
					if (messages == null)
						return null;
					string m;
					messages.TryGetValue(id, out m);
					return m;
				}

				public Dictionary<string, string> GetMessages()
				{
					if (messages == null)
						return null;
					// Returns a copy, so callers can change the dictionary without touching the
					// cached messages.
					return new Dictionary<string, string>(messages, StringComparer.InvariantCultureIgnoreCase);
				}
			}

			private string id;
			private string physicalSubPath;
			/// <summary>
			/// Lock target for LoadNode as well as the path-to-node cache.
			/// </summary>
			private Dictionary<string, LocNode> leaves = new Dictionary<string, LocNode>();
			private LocNode root;

			public Locale(string id)
			{
				this.id = id;
				physicalSubPath = BXLoc.LocalResFolder + Path.DirectorySeparatorChar + id;
				root = new LocNode("~/nordenex", this, null, true);
			}

			public string GetMessage(string virtualPath, string id)
			{
				// LoadNode looks the node up under the lock and builds it only when missing.
				LocNode leaf = LoadNode(virtualPath);
				// Tries the node itself, then each ancestor that has messages. For example, a key
				// missing from b.aspx.lang but present in the include.lang of folder a is found on
				// the second step.
				for (; leaf != null; leaf = leaf.OptimizedParent)
				{
					string message = leaf.GetMessage(id);
					if (message != null)
						return message;
				}
				return null;
			}

			public Dictionary<string, string> GetMessages(string virtualPath)
			{
				// LoadNode looks the node up under the lock and builds it only when missing.
				LocNode leaf = LoadNode(virtualPath);
				return leaf.GetMessages();
			}

			/// <summary>
			/// Builds any missing nodes top-down under the lock: every segment but the last becomes
			/// a directory node and the last becomes a file node. For ~/nordenex/a/b.aspx the
			/// segments are "~", "nordenex", "a", "b.aspx", giving directory node ~/nordenex/a and
			/// then file node ~/nordenex/a/b.aspx. A path of just ~/nordenex returns the root.
			/// </summary>
			private LocNode LoadNode(string virtualPath)
			{
				lock (leaves)
				{
					LocNode leaf;
					if (leaves.TryGetValue(virtualPath, out leaf))
						return leaf;
					string[] toks = virtualPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
					// Only app-relative paths under ~/nordenex are accepted.
					if (toks.Length == 0 || toks[0] != "~")
						throw new InvalidOperationException(string.Format("Virtual path \"{0}\" must start with ~.", virtualPath));
					if (toks.Length < 1 || !string.Equals(toks[1], "nordenex", StringComparison.InvariantCultureIgnoreCase))
						throw new InvalidOperationException(string.Format("Virtual path to object must start with ~/nordenex/.", virtualPath));
					leaf = root;

					for (int i = 2; i < toks.Length; ++i)
					{
						LocNode child;
						if (!leaf.Children.TryGetValue(toks[i], out child))
						{
							leaf.Children.Add(toks[i], child = new LocNode(string.Join("/", toks, 0, i + 1), this, leaf, !(i == toks.Length - 1)));
						}
						leaf = child;
					}
					// Cached under the exact string passed in, so a later call with the same
					// string skips the tree walk.
					leaves.Add(virtualPath, leaf);

					return leaf;
				}
			}
		}
		#endregion

	}
}
