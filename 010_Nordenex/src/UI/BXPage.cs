/*
 * Extends the ASP.NET page so that each page built on it sends no-cache headers, ties view state
 * to the session, handles a LOGOUT query parameter by signing out and redirecting, saves profile
 * options passed in a cookie, and publishes client-side variables. Static Register methods and the
 * nested Scripts and Styles helpers let any control add script includes, script blocks and
 * stylesheet links to the page that is the current handler, with a file-modification-time query
 * added to the URLs. Head items collected in HeadItems and core script requests stored in
 * Page.Items are written during Render. On a full render they go into the head through the
 * HeaderReady event of a BXTextWriter; on an asynchronous postback a generated script adds them to
 * the live head. Redirect ends a request without aborting the thread and makes Render write
 * nothing.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Globalization;
using System.Threading;
using Nordenex.IO;
using Nordenex.Configuration;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using System.Web.UI;
using Nordenex.DataTypes;
using System.Collections.Generic;

namespace Nordenex.UI
{
	/**
	 * <summary>Расширенная реализация класса System.Web.UI.Page.</summary>
	**/
	public class BXPage : Page
	{
		/// <summary>
		/// Created on first read of HeadItems; Render and OnHeaderReady test this field rather than
		/// the property, so a page that never registered a head item writes none.
		/// </summary>
		private BXPageHeadItemsCollection headItems;

		/// <summary>
		/// Runs the per-request setup before base.OnInit raises the Init event, so Init handlers
		/// already see the registered client variables and the application path block.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			Response.Expires = 0;
			Response.Cache.SetNoStore();
			Response.AppendHeader("Pragma", "no-cache");
			Response.AppendHeader("Last-Modified", DateTime.UtcNow.ToString("R"));
			// The header carries either the word DEMO or a 32-character hex MD5 built by
			// GetKeyHash.
			Response.AppendHeader("X-Powered-CMS", "Nordenex Site Manager (" + GetKeyHash() + ")");
			HttpSessionState session = HttpContext.Current.Session;
			// Setting ViewStateUserKey to the session id makes view state posted under one session
			// fail validation under another; with no session the key is left unset.
			if (session != null)
				ViewStateUserKey = session.SessionID;

			// Any value of LOGOUT triggers this, including an empty one. Example:
			// "/page.aspx?id=5&LOGOUT=Y" signs the user out and redirects to "/page.aspx?id=5".
			if (Request.QueryString["LOGOUT"] != null)
			{
				BXAuthentication.SignOut();
				StringBuilder redirectTo = new StringBuilder();
				// Rebuilds the query string without LOGOUT, compared case-insensitively, so the
				// redirect cannot sign the user out a second time.
				foreach (string key in Request.QueryString.Keys)
				{
					if (string.Equals(key, "LOGOUT", StringComparison.OrdinalIgnoreCase))
						continue;

					if (redirectTo.Length > 0)
						redirectTo.Append('&');
					redirectTo.Append(key).Append('=');
					string value = Request.QueryString[key];
					// Values are read from the collection, which has already decoded them, and are
					// URL-encoded again. A null or empty value leaves "key=".
					if (!string.IsNullOrEmpty(value))
						redirectTo.Append(HttpUtility.UrlEncode(value));
				}
				// The '?' is added only when at least one parameter is kept; with LOGOUT as the
				// sole parameter the target is the bare path.
				if (redirectTo.Length > 0)
					redirectTo.Insert(0, '?');
				// The path is taken from BXSefUrlManager.CurrentUrl and any query it carries is
				// cut off at the first '?', so only the rebuilt query follows it.
				string url = BXSefUrlManager.CurrentUrl.PathAndQuery;
				int index = url.IndexOf('?');
				redirectTo.Insert(0, index >= 0 ? url.Substring(0, index) : url);
				// This overload ends the response, so none of the steps below run on a logout
				// request.
				Response.Redirect(redirectTo.ToString());
			}

			RegisterClientScriptVariables();
			RegesterWebApplicationPath();

			{
				// The cookie carries changed profile settings from the client; they are saved
				// once, and the cookie is then expired so the next request does not apply them
				// again.
				HttpCookie changedProfileSettings = Request.Cookies["NORDENEX_SM_LAST_SETTINGS"];
				if (changedProfileSettings != null)
				{
					BXProfileHelper.SaveProfileOptons(changedProfileSettings.Value);
					// Removing the entry and adding an empty cookie whose expiry lies a day in the
					// past tells the browser to delete its copy.
					Response.Cookies.Remove("NORDENEX_SM_LAST_SETTINGS");

					changedProfileSettings = new HttpCookie("NORDENEX_SM_LAST_SETTINGS", string.Empty);
					changedProfileSettings.Expires = DateTime.Now.AddDays(-1);
					Response.Cookies.Add(changedProfileSettings);
				}

				base.OnInit(e);
			}
		}

		/// <summary>
		/// Returns "DEMO" for a missing key or the key DEMO, compared case-insensitively. Otherwise
		/// it hashes "NORDENEX" + key + "LICENCE" with MD5 and writes each of the 16 bytes as two
		/// lowercase hex digits, which gives 32 characters.
		/// </summary>
		private string GetKeyHash()
		{
			string provideKey = SiteUpdater.BXSiteUpdater.GetConfig().Key;
			if (string.IsNullOrEmpty(provideKey) || string.Equals(provideKey, "DEMO", StringComparison.OrdinalIgnoreCase))
				return "DEMO";

			using (System.Security.Cryptography.MD5 hashMachine = System.Security.Cryptography.MD5.Create())
			{
				// Encoding.Default is the system code page, so the bytes of any non-ASCII
				// character in the key depend on the machine.
				byte[] hash = hashMachine.ComputeHash(Encoding.Default.GetBytes("NORDENEX" + provideKey + "LICENCE"));
				StringBuilder sb = new StringBuilder(2 * hash.Length);
				for (int index = 0; index < hash.Length; index++)
				{
					sb.AppendFormat("{0:x2}", hash[index]);
				}
				return sb.ToString();
			}
		}

		#region Localization Functions
		/// <summary>
		/// The four message getters all look the key up through BXLoc with this page as context and
		/// differ only in encoding: HTML here, none in GetMessageRaw and JavaScript in
		/// GetMessageJS.
		/// </summary>
		public string GetMessage(string key)
		{
			return HttpUtility.HtmlEncode(BXLoc.GetMessage(this, key));
		}

		public string GetMessageFormat(string key, params object[] args)
		{
			// The arguments are formatted into the message before HTML encoding, so their text is
			// encoded too.
			return HttpUtility.HtmlEncode(string.Format(BXLoc.GetMessage(this, key), args));
		}

		public string GetMessageRaw(string key)
		{
			return BXLoc.GetMessage(this, key);
		}

		public string GetMessageJS(string key)
		{
			return BXJSUtility.Encode(BXLoc.GetMessage(this, key));
		}
		#endregion

		#region Properties
		#region DisableAjaxHeadModification
		private bool disableAjaxHeadModification;
		/// <summary>
		/// When true, Render writes neither the client helper script nor any head items, so
		/// HeadItems and RequireCore have no effect on the output.
		/// </summary>
		public bool DisableAjaxHeadModification
		{
			get
			{
				return this.disableAjaxHeadModification;
			}
			set
			{
				this.disableAjaxHeadModification = value;
			}
		}
		#endregion

		#region BXUser
		public BXPrincipal BXUser
		{
			// Null when the current user is not a BXPrincipal, for example when another
			// authentication module set User.
			get { return User as BXPrincipal; }
		}
		#endregion
		#endregion

		#region Encode functions

		/// <summary>HTML-кодирует текст</summary>
		public string Encode(string text)
		{
			// Each of the three encoders passes null through as null, so callers can pass optional
			// values without checking them first.
			if (text == null)
				return null;

			return HttpUtility.HtmlEncode(text);
		}

		/// <summary>JS-кодирует текст</summary>
		public string JSEncode(string text)
		{
			if (text == null)
				return null;

			return BXJSUtility.Encode(text);
		}

		/// <summary>URL-кодирует текст</summary>
		public string UrlEncode(string text)
		{
			if (text == null)
				return null;

			return HttpUtility.UrlEncode(text);
		}
		#endregion

		#region RegisterXXX methods

		/// <summary>
		/// <para>Подключает множество скриптов. Дублирующиеся подключения игнорируются.</para>
		/// </summary>
		/// <param name="virtualPathAndQueryAry">Массив полных виртуальных путей Javascript-файлов с данными запроса или <b>null</b></param>
		static public void RegisterScriptIncludeBatch(string[] virtualPathAndQueryAry)
		{
			// Null and empty entries are skipped. Each remaining path goes through the single-path
			// overload, so the same file listed twice, in any letter case, is included only once.
			if (virtualPathAndQueryAry == null || virtualPathAndQueryAry.Length == 0)
				return;

			for (int i = 0; i < virtualPathAndQueryAry.Length; i++)
				if (!string.IsNullOrEmpty(virtualPathAndQueryAry[i]))
					RegisterScriptInclude(virtualPathAndQueryAry[i]);
		}

		/// <summary>
		/// <para>Подключает скрипт. Дублирующие подключения игнорируются.</para>
		/// </summary>
		/// <param name="virtualPathAndQuery">Полный виртуальный путь Javascript-файла с данными запроса</param>
		static public void RegisterScriptInclude(string virtualPathAndQuery)
		{
			// Splits at the first '?'. For "~/js/a.js?v=2" the path is "~/js/a.js", the query
			// "?v=2" and the key "~/js/a.js" in lower case. A string that begins with '?' leaves
			// an empty path, which the full overload rejects.
			string virtualPath = virtualPathAndQuery;
			int queryIndex = virtualPath.IndexOf('?');
			string queryString = string.Empty;
			if (queryIndex >= 0)
			{
				queryString = virtualPath.Substring(queryIndex);
				virtualPath = virtualPath.Remove(queryIndex);
			}

			string key = virtualPath.ToLowerInvariant();
			RegisterScriptInclude(virtualPath, queryString, null, key);
		}

		/// <summary>
		/// <para>Подключает скрипт. Дублирующие подключения игнорируются.</para>
		/// </summary>
		/// <param name="virtualPath">Виртуальный путь Javascript-файла</param>
		/// <param name="queryString">Произвольная строка запроса для вызова скрипта</param>
		/// <param name="type">Тип страницы (используется как область действия ключа)</param>
		/// <param name="key">Ключ подключения скрипта к странице</param>
		static public void RegisterScriptInclude(string virtualPath, string queryString, Type type, string key)
		{
			// Works on whatever page is handling the request, so controls can call it without a
			// page reference; a handler that is not a Page causes an InvalidOperationException.
			Page executingPage = HttpContext.Current.CurrentHandler as Page;
			if (executingPage == null)
				throw new InvalidOperationException("Must be called in System.Web.UI.Page context!");

			if (String.IsNullOrEmpty(virtualPath))
				throw new ArgumentException("Is not specified!", "virtualPath");

			ClientScriptManager scriptManager = executingPage.ClientScript;
			if (scriptManager == null)
				throw new InvalidOperationException("Could not find ClientScriptManager");

			// The already-registered check is made only when a key is supplied. Without a key the
			// lower-cased path becomes the registration key, and a second registration under the
			// same type and key is ignored by the script manager.
			bool registered = false;
			string cacheKey = null;
			if (!string.IsNullOrEmpty(key))
			{
				registered = scriptManager.IsClientScriptIncludeRegistered(type != null ? type : executingPage.GetType(), key);
				cacheKey = key;
			}
			else
			{
				cacheKey = virtualPath.ToLowerInvariant();
			}

			if (registered)
				return;

			// The version query combines the caller's query, without its leading '?', with a "t="
			// parameter holding the file's last UTC write time in ticks. Editing the file changes
			// the URL, so browsers fetch the new copy.
			StringBuilder sbVersion = new StringBuilder();
			if (!String.IsNullOrEmpty(queryString))
			{
				sbVersion.Append(queryString.StartsWith("?") ? queryString.Substring(1) : queryString);
			}

			// Opera fails to cache such file
			if (string.Compare(HttpContext.Current.Request.Browser.Browser, "Opera", StringComparison.InvariantCultureIgnoreCase) != 0)
			{
				// Add modified time to the file includes working with IIS compression or cache
				if (sbVersion.Length > 0)
					sbVersion.Append("&");
				sbVersion.Append("t=");
				sbVersion.Append(HttpUtility.UrlEncode(File.GetLastWriteTimeUtc(BXPath.MapPath(virtualPath)).Ticks.ToString()));
			}

			// Example: "~/js/a.js" with query "?v=2" in an application at the site root becomes
			// "/js/a.js?v=2&t=<ticks>"; with no query and an Opera browser it is just "/js/a.js".
			string url = sbVersion.Length > 0 ? String.Format("{0}?{1}", VirtualPathUtility.ToAbsolute(virtualPath), sbVersion.ToString()) : VirtualPathUtility.ToAbsolute(virtualPath);

			// The static ScriptManager call also works during partial postbacks. The key is
			// registered under the page's own type.
			ScriptManager.RegisterClientScriptInclude(executingPage, executingPage.GetType(), cacheKey, url);
		}

		/// <summary>
		/// <para>Добавляет блок серверного скрипта к странице. Дублирующие подключения игнорируются и не вызывают исключения.</para>
		/// </summary>
		/// <param name="key">Ключ подключения скрипта к странице</param>
		/// <param name="script">Текст скрипта</param>
		/// <param name="addScriptTags">Окружить текст открывающим и закрывающим тегами HTML &lt;script&gt;</param>
		static public void RegisterScriptBlock(string key, string script, bool addScriptTags)
		{
			// Same handler requirement as RegisterScriptInclude. A block with a key already
			// registered for the page type is ignored rather than added twice.
			Page executingPage = HttpContext.Current.CurrentHandler as Page;
			if (executingPage == null)
				throw new InvalidOperationException("Must be called in System.Web.UI.Page context!");

			ScriptManager.RegisterClientScriptBlock(executingPage, executingPage.GetType(), key, script, addScriptTags);
		}

		/// <summary>
		/// <para>Подключает CSS-файл. Дублирующие подключения игнорируются.</para>
		/// </summary>
		/// <param name="virtualPathAndQuery">Fully-qualified path to css file with query string</param>
		static public void RegisterStyle(string virtualPathAndQuery)
		{
			// Unlike the script methods, this returns silently when the path is empty or when the
			// handler is not a BXPage, because the link is stored in BXPage.HeadItems.
			if (String.IsNullOrEmpty(virtualPathAndQuery))
				return;

			BXPage curPage = HttpContext.Current.CurrentHandler as BXPage;
			if (curPage == null)
				return;

			string virtualPath = virtualPathAndQuery;
			int queryIndex = virtualPath.IndexOf('?');
			string queryString = string.Empty;
			if (queryIndex >= 0)
			{
				queryString = virtualPath.Substring(queryIndex);
				virtualPath = virtualPath.Remove(queryIndex);
			}

			// The URL is built the same way as in RegisterScriptInclude: the caller's query
			// without '?' plus "t=" and the file's write-time ticks, except for Opera.
			StringBuilder sbVersion = new StringBuilder();
			if (!String.IsNullOrEmpty(queryString))
			{
				sbVersion.Append(queryString.StartsWith("?") ? queryString.Substring(1) : queryString);
			}

			// Opera fails to cache such file
			if (string.Compare(HttpContext.Current.Request.Browser.Browser, "Opera", StringComparison.InvariantCultureIgnoreCase) != 0)
			{
				// Add modified time to the file includes working with IIS compression or cache
				if (sbVersion.Length > 0)
					sbVersion.Append("&");
				sbVersion.Append("t=");
				sbVersion.Append(HttpUtility.UrlEncode(File.GetLastWriteTimeUtc(BXPath.MapPath(virtualPath)).Ticks.ToString()));
			}

			string url = sbVersion.Length > 0 ? String.Format("{0}?{1}", VirtualPathUtility.ToAbsolute(virtualPath), sbVersion.ToString()) : VirtualPathUtility.ToAbsolute(virtualPath);
			sbVersion.Length = 0;

			// The link is only recorded here; Render later writes it into the head, or sends it to
			// the client script on an asynchronous postback.
			curPage.HeadItems.AddStyleSheetLink(url);
		}

		/// <summary>
		/// <para>Подключает CSS-файл. Дублирующие подключения игнорируются.</para>
		/// </summary>
		/// <param name="themeRelativePathAndQuery"></param>
		static public void RegisterThemeStyle(string themeRelativePathAndQuery)
		{
			// The theme-relative path becomes the URL returned by
			// BXThemeHelper.AddAbsoluteThemePathAndVersion. Calls made outside a BXPage are
			// ignored.
			BXPage curPage = HttpContext.Current.CurrentHandler as BXPage;
			if (curPage == null)
				return;

			curPage.HeadItems.AddStyleSheetLink(BXThemeHelper.AddAbsoluteThemePathAndVersion(themeRelativePathAndQuery));
		}

		/// <summary>
		/// <para>Подключает CSS-файл. Дублирующие подключения игнорируются.</para>
		/// </summary>
		/// <param name="rel">rel значение тега <c>&lt;link&gt;</c></param>
		/// <param name="type">type значение тега <c>&lt;link&gt;</c> или <b>null</b></param>
		/// <param name="href">href значение тега <c>&lt;link&gt;</c></param>
		/// <param name="attributes">Дополнительные произвольные атрибуты или <b>null</b></param>
		static public void RegisterLink(string rel, string type, string href, params KeyValuePair<string, string>[] attributes)
		{
			// Passes rel, type, href and any extra attributes to HeadItems. Calls made outside a
			// BXPage are ignored.
			BXPage curPage = HttpContext.Current.CurrentHandler as BXPage;
			if (curPage == null)
				return;

			curPage.HeadItems.AddLink(rel, type, href, attributes);
		}

		/// <summary>
		/// <para>Коллекция описаний элементов &lt;head&gt; страницы.</para>
		/// </summary>
		public virtual BXPageHeadItemsCollection HeadItems
		{
			get
			{
				if (headItems == null)
				{
					headItems = new BXPageHeadItemsCollection();
				}
				return headItems;
			}
		}

		/// <summary>
		/// Publishes the application's virtual path to client script as nordenexWebAppPath and
		/// APPPath, once per page because of the registration check.
		/// </summary>
		public void RegesterWebApplicationPath()
		{
			ClientScriptManager scriptManager = ClientScript;
			if (scriptManager == null)
				throw new InvalidOperationException("Could not find ClientScriptManager!");

			string webAppPath = HttpRuntime.AppDomainAppVirtualPath;
			// A site-root application maps to an empty string, so client code can write APPPath +
			// "/x" without a double slash; an application at "/site" gives '/site'.
			if (webAppPath == "/")
				webAppPath = string.Empty;

			if (!scriptManager.IsClientScriptBlockRegistered(typeof(BXPage), "nordenexWebAppPath"))
				scriptManager.RegisterClientScriptBlock(typeof(BXPage), "nordenexWebAppPath", string.Format(@"var nordenexWebAppPath='{0}'; var APPPath = '{0}';", BXJSUtility.Encode(webAppPath)), true);
		}

		/// <summary>Регистрирует скрипт, содержащий определение переменной phpVars</summary>
		public void RegisterClientScriptVariables()
		{
			ClientScriptManager scriptManager = ClientScript;
			if (scriptManager == null)
				throw new InvalidOperationException("Could not find ClientScriptManager!");

			// During an asynchronous postback the variables already exist on the client from the
			// full page load, so nothing is registered.
			ScriptManager smCurrent = ScriptManager.GetCurrent(this.Page);
			if (smCurrent != null)
			{
				if (smCurrent.IsInAsyncPostBack)
					return;
			}

			string adminThemeId = ".default";

			string titlePrefix = @"...";

			DateTimeFormatInfo dateTimeFormat = System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat;
			// Dictionary.Add throws on a repeated key, so each new entry needs a name not used
			// above.
			Dictionary<string, object> vars = new Dictionary<string, object>();
			vars.Add("ADMIN_THEME_ID", adminThemeId);
			vars.Add("LANGUAGE_ID", BXLoc.CurrentLocale);
			// FORMAT_DATE and FORMAT_DATETIME are fixed strings, while exFormatDate and
			// exFormatDateTime follow the thread culture; for en-US the latter is "M/d/yyyy
			// h:mm:ss tt".
			vars.Add("FORMAT_DATE", "DD.MM.YYYY");
			vars.Add("FORMAT_DATETIME", "DD.MM.YYYY HH:MI:SS");
			vars.Add("opt_context_ctrl", false);
			vars.Add("cookiePrefix", "NORDENEX_SM");
			vars.Add("titlePrefix", titlePrefix);
			vars.Add("messPanelFixOn", BXLoc.GetModuleMessage("main", "Kernel.TopPanel.FixOn"));
			vars.Add("messPanelFixOff", BXLoc.GetModuleMessage("main", "Kernel.TopPanel.FixOff"));
			vars.Add("messHideMenu", BXLoc.GetModuleMessage("main", "Page.HideMenu"));
			vars.Add("messShowMenu", BXLoc.GetModuleMessage("main", "Page.ShowMenu"));
			vars.Add("messHideButtons", BXLoc.GetModuleMessage("main", "Page.ScaleDownButtons"));
			vars.Add("messShowButtons", BXLoc.GetModuleMessage("main", "Page.ScaleUpButtons"));
			vars.Add("messFilterInactive", BXLoc.GetModuleMessage("main", "Page.FilterOff"));
			vars.Add("messFilterActive", BXLoc.GetModuleMessage("main", "Page.FilterOn"));
			vars.Add("messFilterLess", BXLoc.GetModuleMessage("main", "Page.HideFilter"));
			vars.Add("messLoading", BXLoc.GetModuleMessage("main", "Loading"));
			vars.Add("messMenuLoading", BXLoc.GetModuleMessage("main", "Loading"));
			vars.Add("messMenuLoadingTitle", BXLoc.GetModuleMessage("main", "Page.MenuItemsArrLoading"));
			vars.Add("messNoData", BXLoc.GetModuleMessage("main", "Page.NoData"));
			vars.Add("messExpandTabs", BXLoc.GetModuleMessage("main", "Page.ExpandTabs"));
			vars.Add("messCollapseTabs", BXLoc.GetModuleMessage("main", "Page.CollapseTabs"));
			vars.Add("messPanelCollapse", BXLoc.GetModuleMessage("main", "Page.HidePanel"));
			vars.Add("messPanelExpand", BXLoc.GetModuleMessage("main", "Page.ShowPanel"));
			vars.Add("exFormatDate", dateTimeFormat.ShortDatePattern);
			vars.Add("exFormatDateTime", dateTimeFormat.ShortDatePattern + " " + dateTimeFormat.LongTimePattern);
			CultureInfo currentCulture = CultureInfo.CurrentCulture;
			vars.Add("currentCultureInfoID", currentCulture.LCID.ToString());
			vars.Add("currentCultureInfoName", currentCulture.Name);
			// Puts a security token pair from BXCsrfToken into the client variables, so client
			// script can add it to the requests it sends.
			vars.Add("securityTokenPair", BXCsrfToken.BuildQueryStringPair());
			ScriptManager.RegisterClientScriptBlock(this.Page, this.GetType(), "nordenexClientScriptVars", string.Format("var dotNetVars = {0}; var phpVars = dotNetVars;", BXJSUtility.BuildJSON(vars)), true);
		}
		#endregion

		/// <summary>
		/// Three paths: nothing after Redirect, the bare page when head changes are disabled, and
		/// otherwise head items sent by client script on an asynchronous postback or written into
		/// the head on a full render.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			if (IsTerminating)
				return;

			// When this is set, neither the helper script nor head items are rendered; only the
			// page itself is.
			if (DisableAjaxHeadModification)
			{
				base.Render(writer);
				return;
			}

			// On full renders that have a ScriptManager, defines the client functions that later
			// asynchronous responses call. Without a ScriptManager no partial postbacks happen, so
			// they are not needed.
			ScriptManager smCurrent = ScriptManager.GetCurrent(this.Page);
			if (smCurrent != null && !smCurrent.IsInAsyncPostBack)
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendLine(@"function bxPageAddHeadItemCompare(tag, item)");
				sb.AppendLine(@"{");
				sb.AppendLine(@"  if (!tag.tagName || (tag.tagName.toLowerCase() != item.tag.toLowerCase()))");
				sb.AppendLine(@"	  return false;");
				sb.AppendLine(@"  for(var key in item.attributes)");
				sb.AppendLine(@"    if (tag.getAttribute(key) == null ||  (tag.getAttribute(key).toLowerCase() != item.attributes[key].toLowerCase()))");
				sb.AppendLine(@"	    return false;");
				sb.AppendLine(@"	return true;");
				sb.AppendLine(@"}");
				sb.AppendLine(@"function bxPageAddHeadItems(items)");
				sb.AppendLine(@"{");
				sb.AppendLine(@"  var head = document.getElementsByTagName('head')[0];");
				// Walks the existing head children. Any child that matches an incoming item by tag
				// and by every listed attribute, compared case-insensitively, keeps that item from
				// being added again.
				sb.AppendLine(@"  for(var i = head.childNodes.length - 1; i >= 0; i--)");
				sb.AppendLine(@"    if (head.childNodes[i].getAttribute)");
				sb.AppendLine(@"    {");
				sb.AppendLine(@"	    if (head.childNodes[i].getAttribute('bxPageHeadItem') != null)");
				sb.AppendLine(@"        head.childNodes[i].isMarkedForDeletion = true;");
				sb.AppendLine(@"      for(var j = 0; j < items.length; j++)");
				sb.AppendLine(@"	      if (bxPageAddHeadItemCompare(head.childNodes[i], items[j]))");
				sb.AppendLine(@"          items[j].doNotAdd = true;");
				sb.AppendLine(@"    }");
				sb.AppendLine();
				// Each new element is tagged bxPageHeadItem and inserted at the start of the head,
				// so later items end up ahead of earlier ones.
				sb.AppendLine(@"  for(var i = 0; i < items.length; i++)");
				sb.AppendLine(@"  {");
				sb.AppendLine(@"    if (items[i].doNotAdd)");
				sb.AppendLine(@"      continue;");
				sb.AppendLine(@"    var item = document.createElement(items[i].tag);");
				sb.AppendLine(@"    item.setAttribute('bxPageHeadItem', 'true');");
				sb.AppendLine(@"    for(var key in items[i].attributes)");
				sb.AppendLine(@"      item.setAttribute(key, items[i].attributes[key]);");
				sb.AppendLine(@"    head.insertBefore(item, head.childNodes[0]);");
				sb.AppendLine(@"  }");
				sb.AppendLine(@"}");
				ScriptManager.RegisterClientScriptBlock(this.Page, typeof(BXPage), "BXPageHeadItemCollectionScripts", sb.ToString(), true);
			}

			if (smCurrent != null && smCurrent.IsInAsyncPostBack)
			{
				if (headItems != null)
				{
					StringBuilder sb = new StringBuilder();
					// The call is deferred with setTimeout 0 and guarded by a check for
					// window.bxPageAddHeadItems, so nothing fails if the helper was never defined
					// on the page.
					sb.Append("\r\nwindow.setTimeout(function() \r\n{ \r\n\tif (window.bxPageAddHeadItems) \r\n\t{\r\n\t\twindow.bxPageAddHeadItems([");

					bool needsSeparator = false;
					foreach (KeyValuePair<string, BXPageHeadItem> item in headItems.items)
					{
						if (needsSeparator)
							sb.Append(", ");
						else
							needsSeparator = true;

						sb.Append(item.Value.ToJson());
					}

					sb.Append("]);\r\n\t}\r\n}, 0);\r\n");
					ScriptManager.RegisterClientScriptBlock(this.Page, typeof(BXPage), "BXPageHeadItemCollection", sb.ToString(), true);

					// Returns here, so the asynchronous response skips the BXTextWriter path; with
					// no head items it falls through to that path instead.
					base.Render(writer);
					return;
				}
			}

			// Reuses the writer when it already is a BXTextWriter, so the HeaderReady handler is
			// attached to the same object that raises it.
			BXTextWriter bxWriter = writer as BXTextWriter;
			if (bxWriter == null)
				bxWriter = new BXTextWriter(writer);
			bxWriter.HeaderReady += new EventHandler(this.OnHeaderReady);
			base.Render(bxWriter);
		}

		/// <summary>
		/// Called through the BXTextWriter HeaderReady event with that writer as sender; writes the
		/// collected head items and then the core scripts.
		/// </summary>
		private void OnHeaderReady(object sender, EventArgs e)
		{
			HtmlTextWriter writer = sender as HtmlTextWriter;
			if (writer == null)
				throw new InvalidOperationException("Could not find HtmlTextWriter!");

			// With no head items, only RenderCore runs. The core scripts and styles requested
			// through Scripts.RequireCore are still written.
			if (headItems != null && headItems.Count > 0)
				headItems.Render(writer);

			RenderCore(writer);
		}

		/// <summary>
		/// Per-request record of what Scripts.RequireCore asked for: whether core is included and
		/// which extension names, without duplicates, in first-request order.
		/// </summary>
		internal class CoreScriptData
		{
			public bool Include;
			public List<string> Scripts;
		}

		/// <summary>
		/// An object instance serves as the Page.Items key, so no string key from other code can
		/// collide with it.
		/// </summary>
		static readonly object coreScriptDataKey = new object();
		/// <summary>
		/// Writes, in order: core.css, the CSS of each requested extension, core.js, a BX.message
		/// block, the core.js messages, then each extension's script followed by its own messages.
		/// Extensions therefore load after core.js.
		/// </summary>
		private void RenderCore(HtmlTextWriter writer)
		{
			CoreScriptData coreScriptData = (CoreScriptData)Page.Items[coreScriptDataKey];
			if (coreScriptData == null || !coreScriptData.Include)
				return;

			writer.Write("<link type=\"text/css\" rel=\"stylesheet\" href=\"");
			HttpUtility.HtmlAttributeEncode(VirtualPathUtility.ToAbsolute("~/nordenex/js/main/core/css/core.css"), writer);
			writer.Write("?");
			// The version query here is the bare tick count, without the "t=" name used by
			// RegisterScriptInclude.
			writer.Write(File.GetLastWriteTimeUtc(MapPath("~/nordenex/js/main/core/css/core.css")).Ticks);
			writer.WriteLine("\"/>");
			if (coreScriptData.Scripts != null)
			{
				foreach (string script in coreScriptData.Scripts)
				{
					BXPair<string, string> extensionScriptCss;
					// Extension names not in coreExtensions, or extensions with no CSS part, are
					// skipped.
					if (coreExtensions.TryGetValue(script, out extensionScriptCss) && (extensionScriptCss.B != null))
					{
						string path = "~/nordenex/js/main/core/css/" + extensionScriptCss.B + ".css";
						writer.Write("<link type=\"text/css\" rel=\"stylesheet\" href=\"");
						HttpUtility.HtmlAttributeEncode(VirtualPathUtility.ToAbsolute(path), writer);
						writer.Write("?");
						writer.Write(File.GetLastWriteTimeUtc(MapPath(path)).Ticks);
						writer.WriteLine("\"/>");
					}
				}
			}
			writer.Write("<script type=\"text/javascript\" src=\"");
			HttpUtility.HtmlAttributeEncode(VirtualPathUtility.ToAbsolute("~/nordenex/js/main/core/core.js"), writer);
			writer.Write("?");
			writer.Write(File.GetLastWriteTimeUtc(MapPath("~/nordenex/js/main/core/core.js")).Ticks);
			writer.WriteLine("\"></script>");
			// The doubled braces become literal braces in the output. FORMAT_DATETIME joins the
			// short date and short time patterns with a space, and nordenex_sessid is a fresh
			// BXCsrfToken.
			writer.WriteLine("<script type=\"text/javascript\">\r\nBX.message({{\r\n\t'LANGUAGE_ID': '{0}',\r\n\t'FORMAT_DATE': '{1}',\r\n\t'FORMAT_DATETIME': '{1} {2}',\r\n\t'COOKIE_PREFIX': 'NORDENEX_SM',\r\n\t'nordenex_sessid': '{3}'\r\n}});\r\n</script>",
			  BXJSUtility.Encode(BXLoc.CurrentLocale),
			  BXJSUtility.Encode(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern),
			  BXJSUtility.Encode(CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern),
			  BXJSUtility.Encode(BXCsrfToken.GenerateToken()));
			Dictionary<string, string> langMessages = BXLoc.GetMessages("~/nordenex/js/main/core/core.js");
			if (langMessages != null && langMessages.Count > 0)
				writer.WriteLine("<script type=\"text/javascript\">BX.message({0});</script>", BXJSUtility.BuildJSON(langMessages));
			if (coreScriptData.Scripts != null)
			{
				foreach (string script in coreScriptData.Scripts)
				{
					BXPair<string, string> extensionScriptJs;
					if (coreExtensions.TryGetValue(script, out extensionScriptJs) && (extensionScriptJs.A != null))
					{
						string path = "~/nordenex/js/main/core/" + extensionScriptJs.A + ".js";
						writer.Write("<script type=\"text/javascript\" src=\"");
						HttpUtility.HtmlAttributeEncode(VirtualPathUtility.ToAbsolute(path), writer);
						writer.Write("?");
						writer.Write(File.GetLastWriteTimeUtc(MapPath(path)).Ticks);
						writer.WriteLine("\"></script>");
						langMessages = BXLoc.GetMessages(path);
						if (langMessages != null && langMessages.Count > 0)
							writer.WriteLine("<script type=\"text/javascript\">BX.message({0});</script>", BXJSUtility.BuildJSON(langMessages));
					}
				}
			}
		}

		/// <summary>
		/// Maps each extension name, matched case-insensitively, to A, the script name under core/,
		/// and B, the stylesheet name under core/css/, or null when the extension has no
		/// stylesheet.
		/// </summary>
		static readonly Dictionary<string, BXPair<string, string>> coreExtensions = new Dictionary<string, BXPair<string, string>>(5, StringComparer.OrdinalIgnoreCase)
		{
			{ "window", new BXPair<string, string>("core_window", "core_window") },
			{ "admin", new BXPair<string, string>("core_admin", "core_admin") },
			{ "tooltip", new BXPair<string, string>("core_tooltip", "core_tooltip") },
			{ "ajax", new BXPair<string, string>("core_ajax", null) },
			{ "dd", new BXPair<string, string>("core_dd", null) },
			{ "fx", new BXPair<string, string>("core_fx", null) },
			{ "translit", new BXPair<string, string>("core_translit", null) },
			{ "net", new BXPair<string, string>("core_net", null) },
		};

		/// <summary>
		/// The Require methods nest: RequirePublicDialogFramework pulls in RequireUtils through two
		/// paths, and the duplicate includes collapse because each path keys on its lower-cased
		/// virtual path.
		/// </summary>
		public static class Scripts
		{
			/// <summary>Регистрирует на странице набор скриптов, включающих массив полезных методов для работы с различными объектами страницы</summary>
			public static void RequireUtils()
			{
				RegisterScriptInclude("~/nordenex/js/Main/utils.js");
				RegisterScriptInclude("~/nordenex/js/Main/utils_net.js");
			}

			/// <summary>Регистрирует на странице набор скриптов, содержащий основные публичные функции</summary>
			public static void RequirePublicTools()
			{
				RequireUtils();
				RegisterScriptInclude("~/nordenex/js/Main/public_tools_net.js");
			}

			/// <summary>Регистрирует на странице набор скриптов, содержащий основные функции интерфейса администратора</summary>
			public static void RequireAdminTools()
			{
				RequireUtils();
				RegisterScriptInclude("~/nordenex/js/Main/popup_menu_net.js");
				RegisterScriptInclude("~/nordenex/js/Main/admin_tools.js");
			}

			/// <summary>Регистрирует на странице набор скриптов, отвечающий за все диалоги публичной части сайта</summary>
			public static void RequirePublicDialogFramework()
			{
				RequirePublicTools();
				RequireAdminTools();
				RequireFormDispatcher();
			}

			/// <summary>Регистрирует на странице скрипт, отвечающий за работу с формами в ASP.NET</summary>
			public static void RequireFormDispatcher()
			{
				// With a ScriptManager the file is added as a ScriptReference instead of a client
				// include, and the loop stops it being added twice.
				Page executingPage = HttpContext.Current.CurrentHandler as Page;
				if (executingPage == null)
					throw new InvalidOperationException("Must be called in System.Web.UI.Page context!");

				string path = "~/nordenex/js/main/BXAspnetFormDispatcher.js";
				ScriptManager smCurrent = ScriptManager.GetCurrent(executingPage);
				if (smCurrent == null)
				{
					RegisterScriptInclude(path);
					return;
				}

				// The comparison uses the whole URL, ticks included, so a second call finds the
				// reference added by the first.
				string targetPath = VirtualPathUtility.ToAbsolute(path) + "?t=" + HttpUtility.UrlEncode(File.GetLastWriteTimeUtc(BXPath.MapPath(path)).Ticks.ToString());
				foreach (ScriptReference scriptReference in smCurrent.Scripts)
				{
					if (String.Equals(scriptReference.Path, targetPath, StringComparison.InvariantCultureIgnoreCase))
						return;
				}

				smCurrent.Scripts.Add(new ScriptReference(targetPath));
			}

			/// <overloads>
			///   <summary>Регистрирует в текущей странице скрипт расширения Nordenex.Core.</summary>
			/// </overloads>
			/// <summary>Регистрирует в текущей странице скрипт расширения Nordenex.Core.</summary>
			public static void RequireCore()
			{
				// The handler is cast directly, so a handler that is not a Page causes an
				// InvalidCastException here. No extensions are requested.
				RequireCore((Page) HttpContext.Current.CurrentHandler, null);
			}

			/// <summary>Регистрирует в текущей странице скрипт расширения Nordenex.Core &amp; запрошенных подрасширений.</summary>
			/// <param name="page">Текущая страница</param>
			/// <param name="extensions">Коллекция подрасширений</param>
			public static void RequireCore(Page page, params string[] extensions)
			{
				// Items lives for one request, so the record gathers the RequireCore calls made on
				// this page until Render reads it in RenderCore.
				CoreScriptData coreScriptData = (CoreScriptData)page.Items[coreScriptDataKey];
				if (coreScriptData == null)
					page.Items[coreScriptDataKey] = coreScriptData = new CoreScriptData();

				coreScriptData.Include = true;

				if ((extensions != null) && (extensions.Length > 0))
				{
					if (coreScriptData.Scripts == null)
						coreScriptData.Scripts = new List<string>(extensions.Length);

					// Case-insensitive duplicate check: after ("ajax", "window") and ("AJAX",
					// "fx") the list is ajax, window, fx.
					foreach (string script in extensions)
					{
						bool found = false;

						foreach (string registeredScript in coreScriptData.Scripts)
						{
							if (string.Equals(registeredScript, script, StringComparison.OrdinalIgnoreCase))
							{
								found = true;
								break;
							}
						}

						if (!found)
							coreScriptData.Scripts.Add(script);
					}
				}
			}
		}

		public static class Styles
		{
			/// <summary>Регистрирует дефолтные стили текущего дизайна Public UI</summary>
			public static void RequirePublicStyles()
			{
				RegisterThemeStyle("pubstyles.css");
				RegisterThemeStyle("pubstyles_net.css");
			}

			/// <summary>Регистрирует дефолтные стили текущего дизайна Admin UI</summary>
			public static void RequireAdminStyles()
			{
				RegisterThemeStyle("adminstyles.css");
			}
		}

		static internal ScriptManager CreateScriptManager()
		{
			// Creates a script manager with globalization and partial rendering turned on.
			return new ScriptManager() { EnableScriptGlobalization = true, EnablePartialRendering = true };
		}

		public bool IsTerminating
		{
			get { return mIsTerminating; }
		}
		/// <summary>
		/// Set only by Redirect; Render checks it through IsTerminating.
		/// </summary>
		protected bool mIsTerminating = false;

		/// <summary>
		/// <para>Выполняет перенаправление клиента на указанный URL. Рекомендуется использовать данный метод вместо штатного <see cref="HttpResponse.Redirect(string)"/>, потому как он не приводит к ошибке "Thread was being aborted" в журнале трассировки приложения.</para>
		/// <para>После выполнения данного метода во время обработки запроса все другие варианты завершения запросов (например, <see cref="HttpResponse.End"/> или <see cref="HttpResponse.Redirect(string)"/> ) становятся недоступными, а свойство <see cref="IsTerminating"/> - истинным.</para>
		/// <para>Внимание: Обработка текущего запроса в этой точке не прерывается, но все последующие манипуляции с ответом приведут к возникновению ошибки, а данные страницы являются несогласованными.</para>
		/// </summary>
		/// <param name="url">Полный виртуальный путь назначения</param>
		public void Redirect(string url)
		{
			if (string.IsNullOrEmpty(url))
				throw new ArgumentException("Is not specified!", "url");

			// Passing false avoids aborting the thread. CompleteRequest makes the pipeline skip to
			// the end of the request, and the flag makes Render return before writing anything.
			this.Response.Redirect(url, false);
			HttpContext.Current.ApplicationInstance.CompleteRequest();
			this.mIsTerminating = true;
		}
	}
}
