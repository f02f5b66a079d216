/*
 * Renders the administration panel as raw HTML. The top row holds tabs for the start menu, the
 * public site and the admin area, an optional licence warning, and, for a known user, profile,
 * logout and pin links. Below it is a toolbar with settings and update buttons, one button per
 * active interface language, and a script that seeds the client-side panel state. OnPreRender
 * registers the scripts and styles the markup uses. Each URL helper computes its link once per
 * control instance and caches it in a field. PreparePublicUrl also keeps the chosen public return
 * URL in session, so later admin pages reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Collections.Specialized;
using System.Web.Hosting;

using Nordenex;
using Nordenex.Main;
using Nordenex.Services;
using Nordenex.Security;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Services.Text;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	public class BXHermitageBackEndPanel : Control
	{
		protected override void OnPreRender(EventArgs e)
		{
			// The scripts are registered before rendering because the onclick and onmouseover
			// handlers written later call into them.
			BXPage.Scripts.RequireCore(this.Page as BXPage, "admin", "window", "ajax", "net");

			BXPage.Scripts.RequireAdminTools();
			BXPage.Styles.RequireAdminStyles();
			base.OnPreRender(e);
		}

		public override void RenderControl(HtmlTextWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			BXPrincipal principal = BXPrincipal.Current;
			// The user comes from the identity; when it is null, the whole user-info block below
			// is skipped.
			BXUser user = (principal.Identity as BXIdentity).User;
			Uri currentPublicLink = BXSefUrlManager.CurrentUrl;
			// The current query is parsed once and reused. logout=yes is added to build the logout
			// link, so /page.aspx?a=1 becomes /page.aspx?a=1&logout=yes. The key is then removed
			// so the language links built later from the same collection do not carry it.
			NameValueCollection queryParams = HttpUtility.ParseQueryString(currentPublicLink.Query);
			queryParams["logout"] = "yes";
			string logoutLink = currentPublicLink.AbsolutePath + "?" + queryParams.ToString();
			queryParams.Remove("logout");

			//IE6
			writer.Write("<!--[if lte IE 6]><style type=\"text/css\">#bx-panel { display:none !important; }</style><div id=\"bx-panel-error\">");
			// This conditional comment is seen only by IE 6 and older: it hides the panel there
			// and shows a localized message in its place.
			writer.Write(BXMain.GetModuleMessage("Hermitage.IE6Stub", false));
			writer.Write("</div><![endif]-->");

			//Back button
			writer.Write("<div style=\"display:none; overflow:hidden;\" id=\"bx-panel-back\"></div>");

			//Panel
			writer.Write("<div id=\"bx-panel\"");
				// unselectable="on" is the IE attribute that stops text selection inside the
				// panel.
				writer.Write(" class=\"bx-panel-admin-mode bx-unselectable\"");
				writer.Write(" unselectable=\"on\"");
			writer.Write(">"); //#bx-panel
				
				writer.Write("<div id=\"bx-panel-top\">"); //#bx-panel-top
					writer.Write("<div id=\"bx-panel-tabs\">"); //#bx-panel-tabs

						//Start menu
						writer.Write("<a id=\"bx-panel-menu\" href=\"#\" onclick=\"jsStartMenu.ShowStartMenu(this); return false;\"");
							writer.Write(" onmouseover=\"BX.hint(this, '");
								// Hint texts sit inside single-quoted JavaScript strings within a
								// double-quoted attribute, so they pass through BXJSUtility.Encode
								// first.
								writer.Write(BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.Menu", false)));
								writer.Write("', '");
								writer.Write(BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.MenuHint", false)));
							writer.Write("');");
							writer.Write("\"");
						writer.Write(">");
							writer.Write("<span>");
							writer.Write(BXMain.GetModuleMessage("Hermitage.Menu", false));
							writer.Write("</span>");
						writer.Write("</a>");

						//Site view link
						writer.Write("<a id=\"bx-panel-view-tab\" href=\"");
							// The Site tab points to the public page the user came from, with
							// back_url_admin leading back to this page; see PreparePublicUrl.
							writer.Write(HttpUtility.HtmlAttributeEncode(this.PreparePublicUrl()));
						writer.Write("\"");
						writer.Write(">");
							writer.Write("<span>");
							writer.Write(BXMain.GetModuleMessage("Hermitage.Site", false));
							writer.Write("</span>");
						writer.Write("</a>");

						//Admin link
						writer.Write("<a id=\"bx-panel-admin-tab\" href=\"");
							writer.Write(HttpUtility.HtmlAttributeEncode(BXSefUrlManager.CurrentUrl.ToString()));
						writer.Write("\"");
						writer.Write(">");
							writer.Write("<span>");
							writer.Write(BXMain.GetModuleMessage("Hermitage.Administration", false));
							writer.Write("</span>");
						writer.Write("</a>");

                        // The licence link appears only when the licence manager returns a
                        // non-empty short message. The format overload of Write fills {0} with the
                        // absolute Update System path.
                        string smallLicenseMessage = Nordenex.Activation.LicenseManager.SmallMessage();
                        if (!String.IsNullOrEmpty(smallLicenseMessage))
                        {
                            writer.Write("<a href=\"{0}\" id=\"bx-panel-license-error\"><span id=\"bx-panel-license-error-text\">", VirtualPathUtility.ToAbsolute("~/nordenex/admin/UpdateSystem.aspx"));
                            writer.Write(smallLicenseMessage);
                            writer.Write("</span></a>");
                        }

					writer.Write("</div>"); //#bx-panel-tabs

					//User info
					if (user != null)
					{
						writer.Write("<div id=\"bx-panel-userinfo\">"); //#bx-panel-userinfo
							//User profile link
							writer.Write("<a id=\"bx-panel-user\"");
								writer.Write("href=\"");
								// The profile link opens the user editor for this user's id. The
								// display name and login are HTML-encoded because they are user
								// data.
								writer.Write(VirtualPathUtility.ToAbsolute("~/nordenex/admin/AuthUsersEdit.aspx") + "?id=" + user.UserId.ToString());
								writer.Write("\"");
								writer.Write(" onmouseover=\"BX.hint(this, '");
									writer.Write(BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.UserProfileHint", false)));
							writer.Write("'");
							writer.Write(")");
							writer.Write("\"");
							writer.Write(">");
								writer.Write(HttpUtility.HtmlEncode(user.GetDisplayName()));
								writer.Write(" (");
								writer.Write(HttpUtility.HtmlEncode(user.UserName));
								writer.Write(")");
							writer.Write("</a>");

							writer.Write("<span class=\"bx-panel-userinfo-separator\"></span>");

							//Logout link
							writer.Write("<a id=\"bx-panel-logout\" href=\"");
								writer.Write(HttpUtility.HtmlAttributeEncode(logoutLink));
							writer.Write("\"");
							writer.Write(" onmouseover=\"BX.hint(this, '");
								writer.Write(BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.LogoutHint", false)));
							writer.Write("'");
							writer.Write(")");
							writer.Write("\"");
							writer.Write(">");
								writer.Write(BXMain.GetModuleMessage("Hermitage.Logout", false));
							writer.Write("</a>");


							writer.Write("<span class=\"bx-panel-userinfo-separator\"></span>");

							//Fix button
							writer.Write("<a href=\"#\" id=\"bx-panel-pin\"");
								// The same pinned flag is passed to the client script in
								// RenderInitializationScripts.
								if (BXAdminPanelHelper.IsFixed)
									writer.Write(" class=\"bx-panel-pin-fixed\"");
								writer.Write(" onmouseover=\"BX.hint(this, '");
								writer.Write(BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.FixPanelHint", false)));
							writer.Write("'");
							writer.Write(")");
							writer.Write("\"");
							writer.Write(" onclick=\"return false;\"");
							writer.Write(">");
							writer.Write("</a>");

						writer.Write("</div>"); //#bx-panel-userinfo
					}

				writer.Write("</div>"); //#bx-panel-top

				//Toolbar
				writer.Write("<div id=\"bx-panel-admin-toolbar\">"); //#bx-panel-admin-toolbar
					writer.Write("<div id=\"bx-panel-admin-toolbar-inner\">");

					// Counts the toolbar buttons written so far. A separator is written before a
					// group only when some button precedes it, so the first visible group never
					// starts with one.
					int i = 0;

					//Current section settings
					if (principal.IsCanOperate("ProductSettingsView"))
					{
						i++;
						writer.Write("<a id=\"bx-panel-admin-button-settings-icon-id\" class=\"bx-panel-admin-button\" hidefocus=\"true\"");
							writer.Write(" title=\"");
							writer.Write(BXMain.GetModuleMessage("Hermitage.CurrentModuleSettingsHint", false));
						writer.Write("\"");
							writer.Write("href=\"");
							writer.Write(HttpUtility.HtmlAttributeEncode(this.PrepareSettingdUrl()));
						writer.Write("\"");
						writer.Write(">");
							writer.Write("<span class=\"bx-panel-admin-button-icon bx-panel-admin-button-settings-icon\"></span>");
							writer.Write("<span class=\"bx-panel-admin-button-text\">");
								writer.Write(BXMain.GetModuleMessage("Hermitage.CurrentModuleSettings", false));
							writer.Write("</span>");
						writer.Write("</a>");
					}

					//Updates
					if (Nordenex.Configuration.BXConfigurationUtility._SiteUpdateSystemAvailable && principal.IsCanOperate("UpdateSystem"))
					{
						if (i > 0)
							writer.Write("<span class=\"bx-panel-admin-button-separator\"></span>");
						i++;
						writer.Write("<a id=\"bx-panel-admin-button-updates-icon-id\" class=\"bx-panel-admin-button\" hidefocus=\"true\"");
							writer.Write(" title=\"");
							writer.Write(BXMain.GetModuleMessage("Hermitage.ProductUpdate", false));
						writer.Write("\"");
							writer.Write("href=\"");
							writer.Write(HttpUtility.HtmlAttributeEncode(VirtualPathUtility.ToAbsolute("~/nordenex/admin/UpdateSystem.aspx")));
						writer.Write("\"");
						writer.Write(">");
							writer.Write("<span class=\"bx-panel-admin-button-icon bx-panel-admin-button-updates-icon\"></span>");
							writer.Write("<span class=\"bx-panel-admin-button-text\"></span>");
						writer.Write("</a>");
					}

					//Gui languages
					BXLanguageCollection guiLangs = BXLanguage.GetList(new BXFilter(new BXFilterItem(BXLanguage.Fields.Active, BXSqlFilterOperators.Equal, true)));
					if (guiLangs.Count > 0)
					{
						if (i > 0)
							writer.Write("<span class=\"bx-panel-admin-button-separator\"></span>");

						foreach (BXLanguage lang in guiLangs)
						{
							i++;
							// Each language link is the current URL with lang replaced. For
							// example, /page.aspx?a=1 becomes /page.aspx?a=1&lang=en for the id
							// en. The value is overwritten on each pass.
							queryParams["lang"] = lang.Id;
							writer.Write("<a id=\"bx-panel-admin-button-");
								writer.Write(HttpUtility.HtmlAttributeEncode(lang.Id.ToString()));
								writer.Write("-id\"");
							writer.Write(" hidefocus=\"true\"");
							writer.Write(" class=\"bx-panel-admin-button");
								// The button for the current locale gets the selected class; the
								// ids are compared case-insensitively.
								if (lang.Id.Equals(BXLoc.CurrentLocale, StringComparison.InvariantCultureIgnoreCase))
									writer.Write(" bx-panel-admin-button-selected");
							writer.Write("\"");
								writer.Write(" title=\"");
						// The localized hint is a format string whose {0} receives the encoded
						// language name.
						writer.Write(String.Format(BXMain.GetModuleMessage("Hermitage.GuiLangHint", false), HttpUtility.HtmlAttributeEncode(lang.Name)));
						writer.Write("\"");
							writer.Write("href=\"");
							writer.Write(HttpUtility.HtmlAttributeEncode(currentPublicLink.AbsolutePath + "?" + queryParams.ToString()));
							writer.Write("\"");
							writer.Write(">");
							writer.Write("<span class=\"bx-panel-admin-button-text\">");
								writer.Write(HttpUtility.HtmlEncode(lang.Id));
							writer.Write("</span>");
							writer.Write("</a>");
						}
					}

					// The initialization script is written inside the toolbar markup, after all
					// the buttons.
					RenderInitializationScripts(writer);

					writer.Write("</div>"); //#bx-panel-admin-toolbar-inner
				writer.Write("</div>"); //#bx-panel-admin-toolbar

			writer.Write("</div>"); //#bx-panel
		}

		/// <summary>
		/// Cached result of PreparePublicUrl; it is null until the first call, and the same link is
		/// returned after that.
		/// </summary>
		string publicUrl;
		/// <summary>
		/// Builds the Site tab link. The public return URL comes from the back_url_pub query value,
		/// else from session, else the application root, and back_url_admin is added so the public
		/// page can link back here.
		/// </summary>
		string PreparePublicUrl()
		{
			if (this.publicUrl != null)
				return this.publicUrl;

			// The query value wins; the session value is only a fallback when the query has none.
			if (String.IsNullOrEmpty(this.publicUrl = HttpContext.Current.Request.QueryString["back_url_pub"]))
				this.publicUrl = (HttpContext.Current.Session["back_url_pub"] ?? String.Empty).ToString();

			// Repeated back_url_pub keys arrive here joined by commas, so only the first non-empty
			// piece is used. For example, /catalog/?id=5,/news/ gives /catalog/?id=5.
			if (!String.IsNullOrEmpty(this.publicUrl))
				this.publicUrl = this.publicUrl.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0];

			// A URL that was found is saved to session, so later admin pages without back_url_pub
			// keep the same return target. The root fallback is not saved.
			if (String.IsNullOrEmpty(this.publicUrl))
				this.publicUrl = VirtualPathUtility.ToAbsolute("~/");
			else
				HttpContext.Current.Session["back_url_pub"] = this.publicUrl;

			// Relative URLs are resolved against the current URL. Only the path and query go into
			// the result, so the host of an absolute URL is dropped.
			Uri url = new Uri(this.publicUrl, UriKind.RelativeOrAbsolute);
			if (!url.IsAbsoluteUri)
				url = new Uri(BXSefUrlManager.CurrentUrl, url);

			NameValueCollection query = HttpUtility.ParseQueryString(url.Query);
			// back_url_pub is removed so the public link does not carry its own return URL.
			// back_url_admin is always added, so the result always has a query string.
			query["back_url_admin"] = PrepareBackUrl();
			query.Remove("back_url_pub");
			return this.publicUrl = url.AbsolutePath + "?" + query.ToString();
		}

		string backUrl;
		/// <summary>
		/// The current URL minus back_url_admin and back_url_pub. If no other parameters remain,
		/// only the path is kept, e.g. /nordenex/admin/Page.aspx?back_url_pub=%2f becomes
		/// /nordenex/admin/Page.aspx.
		/// </summary>
		string PrepareBackUrl()
		{
			// Cached like publicUrl and computed once per control instance.
			if (this.backUrl != null)
				return this.backUrl;

			Uri url = BXSefUrlManager.CurrentUrl;
			if (String.IsNullOrEmpty(url.Query))
				return this.backUrl = url.AbsolutePath;

			NameValueCollection query = HttpUtility.ParseQueryString(url.Query);
			query.Remove("back_url_admin");
			query.Remove("back_url_pub");

			return this.backUrl = (query.Count > 0 ? (url.AbsolutePath + "?" + query.ToString()) : url.AbsolutePath);
		}

		string settingsUrl;
		/// <summary>
		/// Builds the link to Settings.aspx for the module that owns the current admin page, with
		/// back_url set to the current path and query.
		/// </summary>
		string PrepareSettingdUrl()
		{
			if (this.settingsUrl != null)
				return this.settingsUrl;

			// The main module is used when the page is not under /nordenex/admin/ or when no
			// installed module ships the file.
			string moduleId = "Nordenex.Main.BXMain";
			string relativePath = BXSefUrlManager.CurrentUrl.AbsolutePath;

			string adminMarker = "/nordenex/admin/";
			int pos = relativePath.IndexOf(adminMarker, StringComparison.OrdinalIgnoreCase);
			if (pos >= 0)
			{
				string modulesPath = HostingEnvironment.MapPath("~/nordenex/modules/");
				// The part after the admin marker, e.g. /nordenex/admin/Forum/List.aspx gives
				// Forum/List.aspx.
				string filePath = relativePath.Substring(pos + adminMarker.Length);
				foreach (var module in Nordenex.Modules.BXModuleManager.InstalledModules)
				{
					// A module owns the page when its folder holds the same relative path under
					// install\system\admin\. For example, Forum/List.aspx is looked up on disk as
					// modules/<ModuleId>/install\system\admin\Forum/List.aspx. The first matching
					// module wins, and its type's full name becomes module_id.
					if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(modulesPath, module.ModuleId), "install\\system\\admin\\"), filePath)))
					{
						moduleId = module.GetType().FullName;
						break;
					}
				}
			}

			// Both values are URL-encoded because back_url itself contains ? and & characters that
			// would otherwise break the outer query.
			return this.settingsUrl = VirtualPathUtility.ToAbsolute("~/nordenex/admin/Settings.aspx") + "?back_url=" + HttpUtility.UrlEncode(BXSefUrlManager.CurrentUrl.PathAndQuery) + "&module_id=" + HttpUtility.UrlEncode(moduleId);
		}

		/// <summary>
		/// Writes a script block that gives the client the start-menu handler URL and the panel's
		/// fixed and collapsed state.
		/// </summary>
		void RenderInitializationScripts(HtmlTextWriter writer)
		{
			if (writer == null)
				throw new ArgumentException("writer");

			StringBuilder jsInit = new StringBuilder();

			jsInit.Append("if(typeof(BX.admin.startMenuSettings) == 'undefined'){ BX.admin.startMenuSettings = {}; }");

			jsInit.Append("BX.admin.startMenuSettings = {");
			// The handler URL is the configured public handlers path with a trailing slash, plus
			// main/startmenuhandler.ashx. It is made absolute and escaped for a single-quoted
			// JavaScript string.
			jsInit.Append("'handlerUrl':'").Append(BXJSUtility.Encode(VirtualPathUtility.ToAbsolute(VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(BXConfigurationUtility.Constants.PublicHandlersVirtualPath), "main/startmenuhandler.ashx")))).Append("'");
			jsInit.AppendLine("}");
			
			jsInit.Append("BX.admin.panel.state = {");
			// Boolean.ToString gives True or False; lowercasing turns these into JavaScript
			// literals.
			jsInit.Append("'fixed':").Append(BXAdminPanelHelper.IsFixed.ToString().ToLowerInvariant());
			jsInit.Append(", 'collapsed':").Append(BXAdminPanelHelper.IsCollapsed.ToString().ToLowerInvariant());
			jsInit.AppendLine("}");
			
			writer.Write("<script type=\"text/javascript\">");
				writer.Write(jsInit.ToString());
			writer.Write("</script>");
		}
	}
}
