/*
 * Renders an administrative toolbar at the top of a public page, but only for authenticated users
 * who pass the "AccessAdminSystem" check. PrepareInfo sends two commands, CreateMenu and then
 * PopulateMenu, which share the Info object and one section list. It then merges the visible
 * sections, menus and popup items into Info. OnInit registers the instance in Page.Items so
 * GetCurrent can find it, and OnPreRender requests the client scripts and styles. RenderControl
 * calls PrepareInfo and writes the tabs, user links, mode toggles and buttons as raw markup, then
 * an inline script that registers the popup buttons. The admin and back URLs are computed once per
 * instance and cached in fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;

using Nordenex;
using Nordenex.Configuration;
using Nordenex.Modules;
using Nordenex.UI.Hermitage;
using Nordenex.Services.Text;
using Nordenex.Main;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Activation;

namespace Nordenex.UI
{
	public class BXHermitageFrontEndPanel : System.Web.UI.Control
	{
		/// <summary>
		/// Created on first access through Info. PrepareInfo clears and refills it, and the render
		/// methods read it.
		/// </summary>
		private BXHermitagePublicPanelInfo info;

		public BXHermitagePublicPanelInfo Info
		{
			get
			{
				return this.info ?? (this.info = new BXHermitagePublicPanelInfo());
			}
		}

		/// <summary>
		/// A private object used as the Page.Items key, so no other code holding a different key
		/// can overwrite the entry.
		/// </summary>
		private static readonly object key = new object();

		/// <summary>
		/// IDs of anchors whose default click is cancelled by the inline script. RenderMenu adds to
		/// this list, and RenderInitializationScripts reads it, so every button must be rendered
		/// before the script is written.
		/// </summary>
		private List<string> requirePreventDefaultElIdList;
		private List<string> RequirePreventDefaultElIdList
		{
			get
			{
				return this.requirePreventDefaultElIdList ??
					(this.requirePreventDefaultElIdList = new List<string>());
			}
		}

		/// <summary>
		/// Set at the end of PrepareInfo. It lets RenderControl call PrepareInfo(false) without
		/// sending the commands again.
		/// </summary>
		private bool isInfoPrepared = false;

		/// <summary>
		/// Passing force=true rebuilds Info even if it was already prepared in this instance.
		/// </summary>
		public void PrepareInfo(bool force)
		{
			if (this.isInfoPrepared && !force)
				return;

			// Cleared first so that a forced rebuild does not merge into sections left from the
			// previous run.
			this.Info.Clear();

			// Info and an empty section list are attached as command results so that receivers of
			// the command can reach them. The same sectionList instance also goes to PopulateMenu,
			// so whatever CreateMenu adds is still present there.
			BXCommand createMenuCommand = new BXCommand("Nordenex.Modules.BXPublicPanel.CreateMenu");
			createMenuCommand.AddCommandResult(
				"HermitageInfo", new BXCommandResult(BXCommandResultType.Ok, this.Info));

			BXPublicPanelMenuSectionList sectionList = new BXPublicPanelMenuSectionList();
			createMenuCommand.AddCommandResult(
				"SectionList", new BXCommandResult(BXCommandResultType.Ok, sectionList));

			createMenuCommand.Send();

			if (BXConfigurationUtility.IsDesignMode)
				// fixes problem with Firefox when it promotes "WebResource.axd" to POST
				// requests but does not resubmit it during refresh
				HttpContext.Current.Response.Cache.SetCacheability(HttpCacheability.NoCache);

			BXCommand populateMenuCommand = new BXCommand("Nordenex.Modules.BXPublicPanel.PopulateMenu");
			populateMenuCommand.AddCommandResult(
				"HermitageInfo", new BXCommandResult(BXCommandResultType.Ok, this.Info));
			// Only the second command carries ShowMode.
			populateMenuCommand.Parameters.Add("ShowMode", BXConfigurationUtility.ShowMode);
			populateMenuCommand.AddCommandResult(
				"SectionList", new BXCommandResult(BXCommandResultType.Ok, sectionList));
			populateMenuCommand.Send();

			if (sectionList.Count > 0)
			{
				// Sorting before the merge means sections not yet in Info are appended in
				// SortOrder order.
				sectionList.SortByOrder();
				BXHermitagePublicPanelSectionInfo secInfo = null;
				BXHermitagePublicPanelMenuInfo menuInfo = null;
				foreach (BXPublicPanelMenuSection section in sectionList)
				{
					// Sections with ShouldRender false are skipped entirely, so none of their
					// menus reach Info.
					if (!section.ShouldRender)
						continue;

					// Sections are merged by ID, and one already in Info is reused. A name already
					// set in Info wins over the section's name, while Sort is always overwritten.
					secInfo = this.Info.GetSectionById(section.ID);
					if (secInfo == null)
					{
						secInfo = new BXHermitagePublicPanelSectionInfo(section.ID);
						this.Info.Sections.Add(secInfo);
					}
					if (secInfo.Name.Length == 0 && section.Name.Length > 0)
						secInfo.Name = section.Name;
					secInfo.Sort = section.SortOrder;

					foreach (BXPublicPanelMenu menu in section.GetMenus())
					{
						// Menus are merged by ID within the section. Caption, hint, icon and sort
						// order are overwritten from the source menu on every run.
						menuInfo = secInfo.GetMenuById(menu.ID);
						if (menuInfo == null)
						{
							menuInfo = new BXHermitagePublicPanelMenuInfo();
							menuInfo.Id = menu.ID;
							secInfo.Menus.Add(menuInfo);
						}

						menuInfo.Caption = menu.Caption;
						menuInfo.Hint = menu.Hint;
						menuInfo.IconCssClass = menu.IconCssClass;
						menuInfo.Sort = menu.SortOrder;

						// Popup items are cleared and rebuilt each time, so a rerun never
						// duplicates them.
						menuInfo.Popup.Items.Clear();
						// The popup ID comes from PopupMenu when it has one. Otherwise it is
						// derived from the menu ID, for example menu "edit" with separator '_'
						// gives "edit_Popup".
						menuInfo.Popup.Id = menu.PopupMenu != null ? menu.PopupMenu.ID : String.Empty;
						if (string.IsNullOrEmpty(menuInfo.Popup.Id))
							menuInfo.Popup.Id = menu.ID + this.ClientIDSeparator + "Popup";

						if (menu.PopupMenu != null)
						{
							// Each item is converted by its runtime type. An item that is not a
							// menu item, separator or container is left out.
							foreach (BXPopupMenuBaseItem item in menu.PopupMenu.Items)
							{
								BXPopupMenuItem menuItem = item as BXPopupMenuItem;
								if (menuItem != null)
								{
									menuInfo.Popup.Items.Add(new BXHermitagePopupMenuItem(menuItem));
									continue;
								}

								BXPopupMenuSeparator separator = item as BXPopupMenuSeparator;
								if (separator != null)
								{
									menuInfo.Popup.Items.Add(new BXHermitagePopupMenuSeparator());
									continue;
								}

								BXPopupMenuItemContainer container = item as BXPopupMenuItemContainer;
								if (container != null)
								{
									menuInfo.Popup.Items.Add(new BXHermitagePopupMenuItemContainer(container));
									continue;
								}
							}
						}
					}
				}
			}
			// Set even when the section list was empty, so later non-forced calls return at once.
			this.isInfoPrepared = true;
		}

		/// <summary>
		/// Returns null when page is null or when no panel has run OnInit on that page.
		/// </summary>
		public static BXHermitageFrontEndPanel GetCurrent(System.Web.UI.Page page)
		{
			if (page == null)
				return null;
			return (BXHermitageFrontEndPanel)page.Items[BXHermitageFrontEndPanel.key];
		}

		protected override void OnInit(EventArgs e)
		{
			// Registering in OnInit lets other controls find the panel later in the page
			// lifecycle. A second panel on the same page replaces the first in Page.Items.
			base.OnInit(e);
			if (this.Page != null)
				this.Page.Items[BXHermitageFrontEndPanel.key] = this;
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			// Uses the same permission check as RenderControl, so scripts are requested only when
			// the panel will actually render.
			BXPrincipal principal = BXPrincipal.Current;
			if (!principal.Identity.IsAuthenticated ||
				!principal.IsCanOperate("AccessAdminSystem"))
				return;

			// The "as" cast yields null when the page is not a BXPage.
			BXPage.Scripts.RequireCore((System.Web.UI.Page)this.Page as BXPage, "admin", "window", "ajax", "net");
			BXPage.Scripts.RequireUtils();
			BXPage.Scripts.RequireAdminTools();
			BXPage.Scripts.RequireFormDispatcher();
			BXPage.Scripts.RequirePublicTools();
			BXPage.Styles.RequirePublicStyles();
		}

		/// <summary>
		/// Writes nothing for users without admin access and throws on a null writer before
		/// checking access.
		/// </summary>
		public override void RenderControl(HtmlTextWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			BXPrincipal principal = BXPrincipal.Current;
			if (!principal.Identity.IsAuthenticated  || !principal.IsCanOperate("AccessAdminSystem"))
				return;

			// May be null. The user-info block below is written only when a user is present.
			BXUser user = BXIdentity.Current.User;

			PrepareInfo(false);

			Uri currentUrl = BXSefUrlManager.CurrentUrl;

			// The logout link is the current path and query plus logout=yes, for example
			// /news/?page=2 becomes /news/?page=2&logout=yes.
			var parameters = HttpUtility.ParseQueryString(currentUrl.Query);
			parameters["logout"] = "yes";
			string logoutUrl = currentUrl.AbsolutePath + "?" + parameters.ToString();

			// logout is removed first so the toggle link does not log the user out. The
			// include-areas parameter is set to the opposite of the current flag: true gives "N"
			// and false gives "Y".
			parameters.Remove("logout");
			bool includeAreasValue = BXConfigurationUtility.GetHermitageIncludeAreasFlag(null);
			parameters[BXConfigurationUtility.Constants.HermitageIncludeAreasParamName] =
				includeAreasValue == false ? "Y" : "N";
			string modeToggleUrl = currentUrl.AbsolutePath + "?" + parameters.ToString();

			// An IE conditional comment hides the panel in IE 6 and earlier and shows a message in
			// its place.
			writer.Write("<!--[if lte IE 6]><style type=\"text/css\">#bx-panel { display:none !important; }</style><div id=\"bx-panel-error\">");
			writer.Write(BXMain.GetModuleMessage("Hermitage.IE6Stub"));
			writer.Write("</div><![endif]-->");

			writer.Write("<div style=\"display:none; overflow:hidden;\" id=\"bx-panel-back\"></div>");
			writer.Write("<div id=\"bx-panel\"");
			writer.Write(" class=\"bx-unselectable");
			// The folded class reflects the stored collapsed state, and the hider link below
			// toggles it client-side.
			if (BXAdminPanelHelper.IsCollapsed)
				writer.Write(" bx-panel-folded");
			writer.Write("\"");
			writer.Write(" unselectable=\"on\"");
			writer.Write(">");
			writer.Write("<div id=\"bx-panel-top\">");
			writer.Write("<div id=\"bx-panel-tabs\">");

			writer.Write("<a id=\"bx-panel-menu\" href=\"#\" onclick=\"jsStartMenu.ShowStartMenu(this); return false;\"");
			writer.Write(" onmouseover=\"BX.hint(this, '");
			writer.Write(BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.Menu")));
			writer.Write("', '");
			writer.Write(BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.MenuHint")));
			writer.Write("');");
			writer.Write("\"");
			writer.Write(">");
			writer.Write("<span>");
			writer.Write(BXMain.GetModuleMessage("Hermitage.Menu"));
			writer.Write("</span>");
			writer.Write("</a>");
			writer.Write("<a id=\"bx-panel-view-tab\" href=\"");
			writer.Write(HttpUtility.HtmlAttributeEncode(BXSefUrlManager.CurrentUrl.ToString()));
			writer.Write("\"");
			writer.Write(">");
			writer.Write("<span>");
			writer.Write(BXMain.GetModuleMessage("Hermitage.Site"));
			writer.Write("</span>");
			writer.Write("</a>");
			writer.Write("<a id=\"bx-panel-admin-tab\" href=\"");
			writer.Write(HttpUtility.HtmlAttributeEncode(this.PrepareAdminUrl()));
			writer.Write("\"");
			writer.Write(">");
			writer.Write("<span>");
			writer.Write(BXMain.GetModuleMessage("Hermitage.Administration"));
			writer.Write("</span>");
			writer.Write("</a>");

			// The license link appears only when SmallMessage returns text. The {0} in the markup
			// is filled by the Write(format, arg) overload.
			string licenseMessage = Nordenex.Activation.LicenseManager.SmallMessage();
			if (!string.IsNullOrEmpty(licenseMessage))
			{
				writer.Write("<a href=\"{0}\" id=\"bx-panel-license-error\"><span id=\"bx-panel-license-error-text\">", VirtualPathUtility.ToAbsolute("~/nordenex/admin/UpdateSystem.aspx"));
				writer.Write(licenseMessage);
				writer.Write("</span></a>");
			}

			writer.Write("</div>");

			// The user-info block holds the profile, logout, small toggle, expander and pin links.
			// The small toggle reuses modeToggleUrl and includeAreasValue, so it matches the main
			// toggle.
			if (user != null)
			{
				writer.Write("<div id=\"bx-panel-userinfo\">");
				writer.Write("<a id=\"bx-panel-user\"");
				writer.Write("href=\"");
				writer.Write(VirtualPathUtility.ToAbsolute("~/nordenex/admin/AuthUsersEdit.aspx") + "?id=" + user.UserId.ToString());
				writer.Write("\"");
				writer.Write(
					" onmouseover=\"BX.hint(this, '" + BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.UserProfileHint")) + "'" + ")\"");
				writer.Write(">");
				writer.Write(HttpUtility.HtmlEncode(user.GetDisplayName()));
				writer.Write(" (");
				writer.Write(HttpUtility.HtmlEncode(user.UserName));
				writer.Write(")");
				writer.Write("</a>");
				writer.Write("<span class=\"bx-panel-userinfo-separator\"></span>");
				writer.Write("<a id=\"bx-panel-logout\" href=\"");
				writer.Write(HttpUtility.HtmlAttributeEncode(logoutUrl));
				writer.Write("\"");
				writer.Write(
					" onmouseover=\"BX.hint(this, '" + BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.LogoutHint")) + "'" + ")\"");
				writer.Write(">");
				writer.Write(BXMain.GetModuleMessage("Hermitage.Logout"));
				writer.Write("</a>");
				writer.Write("<span class=\"bx-panel-userinfo-separator bx-panel-folded-mode-only\"></span>");
				writer.Write("<a id=\"bx-panel-small-toggle\" href=\"");
				writer.Write(HttpUtility.HtmlAttributeEncode(modeToggleUrl));
				writer.Write("\"");
				writer.Write(" class=\"bx-panel-toggle-");
				writer.Write(includeAreasValue ? "on" : "off");
				writer.Write("\"");
                writer.Write(" onmouseover=\"BX.hint(this, '" + BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.EditorMode")) + "', '" + BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.EditorModeHint")) + "'" + ")\"");
				writer.Write(">");
				writer.Write("<span id=\"bx-panel-small-toggle-caption\">");
				writer.Write(BXMain.GetModuleMessage("Hermitage.EditorMode"));
				writer.Write("</span>");
				writer.Write("<span id=\"bx-panel-small-toggle-icon\">");
                writer.Write("<span id=\"bx-panel-small-toggle-icon-overlay\"></span>");
                writer.Write("</span>");
				writer.Write("</a>");

				writer.Write("<span class=\"bx-panel-userinfo-separator bx-panel-folded-mode-only\"></span>");
				writer.Write("<a href=\"#\" id=\"bx-panel-expander\"");
				writer.Write(
					" onmouseover=\"BX.hint(this, '" + BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.ExpandPanel")) + "', '" + BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.ExpandPanelHint")) + "'" + ")\"");
				writer.Write(" onclick=\"return false;\"");
				writer.Write(">");
				writer.Write("<span id=\"bx-panel-expander-text\">");
				writer.Write(BXMain.GetModuleMessage("Hermitage.ExpandPanel"));
				writer.Write("</span>");
				writer.Write("<span id=\"bx-panel-expander-arrow\"></span>");
				writer.Write("</a>");
				writer.Write("<span class=\"bx-panel-userinfo-separator\"></span>");
				writer.Write("<a href=\"#\" id=\"bx-panel-pin\"");
				if (BXAdminPanelHelper.IsFixed)
					writer.Write(" class=\"bx-panel-pin-fixed\"");
				writer.Write(
					" onmouseover=\"BX.hint(this, '" + BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.FixPanelHint")) + "'" + ")\"");
				writer.Write(" onclick=\"return false;\"");
				writer.Write(">");
				writer.Write("</a>");
				writer.Write("</div>");
			}

			writer.Write("</div>");
			writer.Write("<div id=\"bx-panel-site-toolbar\">");
			writer.Write("<div id=\"bx-panel-switcher\">");
			writer.Write("<a id=\"bx-panel-toggle\" href=\"");
			writer.Write(HttpUtility.HtmlAttributeEncode(modeToggleUrl));
			writer.Write("\"");
			writer.Write(" class=\"bx-panel-toggle-");
			writer.Write(includeAreasValue ? "on" : "off");
			writer.Write("\"");
			writer.Write(" onmouseover=\"BX.hint(this, '" + BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.EditorMode")) + "', '" + BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.EditorModeHint")) + "'" + ")\"");
			writer.Write(">");
			writer.Write("<span id=\"bx-panel-toggle-icon\"><span id=\"bx-panel-toggle-icon-overlay\"></span></span><span class=\"bx-panel-break\"></span><span id=\"bx-panel-toggle-caption\">");
			writer.Write(BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.EditorMode")));
			writer.Write("</span><span class=\"bx-panel-break\"></span><span id=\"bx-panel-toggle-caption-mode\">");
			writer.Write(BXMain.GetModuleMessage(includeAreasValue
				? "Hermitage.EditorModeState.On"
				: "Hermitage.EditorModeState.Off"));
			writer.Write("</span>");
			writer.Write("</a>");
			writer.Write("<a href=\"#\" id=\"bx-panel-hider\"");
			// Folding here only changes the panel's class name in the browser. Nothing is sent to
			// the server.
			writer.Write(" onclick=\"var panelDiv=document.getElementById('bx-panel'); if(panelDiv.className.indexOf('bx-panel-folded') > -1) { panelDiv.className=panelDiv.className.replace(/\\s*bx-panel-folded/ig, '');} else {panelDiv.className +=' bx-panel-folded'; } return false;\"");
			writer.Write(" onmouseover=\"BX.hint(this, '" + BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.CollapsePanel")) + "', '" + BXJSUtility.Encode(BXMain.GetModuleMessage("Hermitage.CollapsePanelHint")) + "'" + ")\"");
			writer.Write(">");
			writer.Write(BXMain.GetModuleMessage("Hermitage.CollapsePanel"));
			writer.Write("<span id=\"bx-panel-hider-arrow\"></span>");
			writer.Write("</a>");
			writer.Write("</div>");

			writer.Write("<div id=\"bx-panel-buttons\">");
			writer.Write("<div id=\"bx-panel-buttons-inner\">");

			// Counts rendered sections so a separator is written between sections but not before
			// the first. Sections without menus are skipped and add no separator.
			int renderedMenusCount = 0;
			foreach (BXHermitagePublicPanelSectionInfo secInfo in this.Info.Sections)
			{
				if (!secInfo.HasMenus())
					continue;

				if (renderedMenusCount > 0)
				{
					writer.Write("<span class=\"bx-panel-button-separator\"></span>");
				}

				this.RenderSection(secInfo, writer);
				++renderedMenusCount;
			}

			// Written after all sections, so the list of IDs to bind is complete by the time the
			// script is emitted.
			this.RenderInitializationScripts(writer);

			writer.Write("</div>");
			writer.Write("</div>");

			writer.Write("</div>");
			writer.Write("</div>");
		}

		/// <summary>
		/// A null section is ignored, while a null writer throws.
		/// </summary>
		private void RenderSection(BXHermitagePublicPanelSectionInfo secInfo, HtmlTextWriter writer)
		{
			if (secInfo == null)
				return;

			if (writer == null)
				throw new ArgumentNullException("writer");

			// SplitByLayout yields groups, and each group is wrapped in its own span. For a
			// vertical group a break span goes between menus, so three menus get two breaks.
			BXHermitagePublicPanelSectionInfo[] menuGroups = secInfo.SplitByLayout();
			foreach (BXHermitagePublicPanelSectionInfo menus in menuGroups)
			{
				menus.SortMenus();
				BXHermitagePublicPanelSectionLayout layout = menus.GetLayout();

				writer.Write("<span class=\"bx-panel-button-group\">");

				for (int i = 0; i < menus.Menus.Count; ++i)
				{
					BXHermitagePublicPanelMenuInfo menuinfo = menus.Menus[i];

					if (i > 0 && layout == BXHermitagePublicPanelSectionLayout.Vertical)
						writer.Write("<span class=\"bx-panel-break\"></span>");

					this.RenderMenu(menuinfo, writer);
				}

				writer.Write("</span>");
			}
		}

		/// <summary>
		/// Large and Small sizes each produce their own markup. A menu of any other size writes
		/// nothing, but its popup may still be registered by the script.
		/// </summary>
		private void RenderMenu(BXHermitagePublicPanelMenuInfo menuInfo, HtmlTextWriter writer)
		{
			if (menuInfo == null)
				return;

			if (writer == null)
				throw new ArgumentNullException("writer");

			// Falls back to the trimmed script of the popup's default item, or to empty when there
			// is no default item.
			string clickScript = menuInfo.ClientClickScript;
			if (clickScript.Length == 0)
			{
				BXHermitagePopupMenuItem defaultItem = menuInfo.GetPopupDefaultItem();
				clickScript = defaultItem != null ? defaultItem.ClientClickScript.Trim() : String.Empty;
			}

			if (menuInfo.Size == BXHermitagePublicPanelMenuSize.Large)
			{
				writer.Write("<span class=\"bx-panel-button\">");
				writer.Write("<span class=\"bx-panel-button-inner\">");

				string imageButtonClientID = this.GetImageButtonClientID(menuInfo.Id);
				this.RequirePreventDefaultElIdList.Add(imageButtonClientID);

				writer.Write("<a id=\"");
				writer.Write(HttpUtility.HtmlAttributeEncode(imageButtonClientID));
				writer.Write("\"");
				writer.Write(" href=\"#\" onclick=\"");
				// A trailing semicolon is added when missing, for example "show()" becomes
				// "show();". An empty script gives an empty onclick.
				writer.Write(
					HttpUtility.HtmlAttributeEncode(
						string.IsNullOrEmpty(clickScript)
							? String.Empty
							: clickScript.EndsWith(";", StringComparison.Ordinal) ? clickScript : clickScript + ";")
					);
				writer.Write("\"");
				writer.Write(">");

				writer.Write("<span class=\"bx-panel-button-icon");
				if (!string.IsNullOrEmpty(menuInfo.IconCssClass))
				{
					writer.Write(" ");
					writer.Write(menuInfo.IconCssClass);
				}
				writer.Write("\"");
				writer.Write("></span>");

				writer.Write("</a>");

				// A large button always has a second anchor for the caption and arrow, and its ID
				// is registered so its click is also cancelled.
				string arrowButtonClientID = this.GetArrowButtonClientID(menuInfo.Id);
				this.RequirePreventDefaultElIdList.Add(arrowButtonClientID);

			    writer.Write("<a id=\"");
				writer.Write(HttpUtility.HtmlAttributeEncode(arrowButtonClientID));
				writer.Write("\"");
				writer.Write(" href=\"#\"");
				writer.Write(">");

				writer.Write("<span class=\"bx-panel-button-text\">");
				// Each "#BR#", matched case-insensitively, becomes a break span inside the
				// caption.
				writer.Write(this.ReplaceString(menuInfo.Caption, "#BR#", "<span class=\"bx-panel-break\"></span>"));
				writer.Write("&nbsp;<span class=\"bx-panel-button-arrow\"></span>");
				writer.Write("</span>");

				writer.Write("</a>");

				writer.Write("</span></span>");
			}
			else if (menuInfo.Size == BXHermitagePublicPanelMenuSize.Small)
			{
				writer.Write("<span class=\"bx-panel-small-button\">");
				writer.Write("<span class=\"bx-panel-small-button-inner\">");

				string imageButtonClientID = this.GetImageButtonClientID(menuInfo.Id);
				this.RequirePreventDefaultElIdList.Add(imageButtonClientID);

				writer.Write("<a id=\"");
				writer.Write(HttpUtility.HtmlAttributeEncode(imageButtonClientID));
				writer.Write("\"");
				writer.Write(" href=\"#\" onclick=\"");
				writer.Write(
					HttpUtility.HtmlAttributeEncode(
						string.IsNullOrEmpty(clickScript)
							? String.Empty
							: clickScript.EndsWith(";", StringComparison.Ordinal) ? clickScript : clickScript + ";")
					);
				writer.Write("\"");
				writer.Write(">");

				writer.Write("<span class=\"bx-panel-small-button-icon");
				if (!string.IsNullOrEmpty(menuInfo.IconCssClass))
				{
					writer.Write(" ");
					writer.Write(menuInfo.IconCssClass);
				}
				writer.Write("\"");
				writer.Write("></span>");

				writer.Write("<span class=\"bx-panel-small-button-text\">");
				writer.Write(this.ReplaceString(menuInfo.Caption, "#BR#", "<span class=\"bx-panel-break\"></span>"));
				writer.Write("</span>");

				// With no click script the whole small button is a single anchor with an arrow
				// inside. With a script, a separate arrow anchor follows, and it shows the arrow
				// span only when the popup has items.
				if (clickScript.Length == 0)
				{
					writer.Write("<span class=\"bx-panel-small-single-button-arrow\"></span>");
				}
				writer.Write("</a>");

				if (clickScript.Length > 0)
				{
					string arrowButtonClientID = this.GetArrowButtonClientID(menuInfo.Id);
					this.RequirePreventDefaultElIdList.Add(arrowButtonClientID);

					writer.Write("<a id=\"");
					writer.Write(HttpUtility.HtmlAttributeEncode(arrowButtonClientID));
					writer.Write("\"");
					writer.Write(" class=\"bx-panel-small-button-arrow\" href=\"#\"");
					writer.Write(">");
					if (menuInfo.Popup.ItemCount > 0)
						writer.Write("<span class=\"bx-panel-small-button-arrow\"></span>");
					writer.Write("</a>");
				}

				writer.Write("</span>");
				writer.Write("</span>");
			}
		}

		/// <summary>
		/// Builds a script that sets the start-menu handler URL and the panel state, then registers
		/// buttons for each menu whose popup has items. When a menu has a default popup item, the
		/// image button gets no MENU and a second registration gives the menu to the arrow button.
		/// Without a default item, the image button carries the menu.
		/// </summary>
		private void RenderInitializationScripts(HtmlTextWriter writer)
		{
			if (writer == null)
				throw new ArgumentException("writer");

			StringBuilder sb = new StringBuilder();

			sb.Append("BX.admin.startMenuSettings = {");
			// Example: a handlers path of "~/handlers" becomes
			// "~/handlers/main/startmenuhandler.ashx", which for an application at the site root
			// resolves to "/handlers/main/startmenuhandler.ashx".
			sb.Append("'handlerUrl':'").Append(
				BXJSUtility.Encode(
					VirtualPathUtility.ToAbsolute(
						VirtualPathUtility.Combine(
							VirtualPathUtility.AppendTrailingSlash(BXConfigurationUtility.Constants.PublicHandlersVirtualPath),
							"main/startmenuhandler.ashx")))).Append("'");
			sb.AppendLine("}");

			sb.Append("BX.admin.panel.state = {");
			// bool.ToString gives "True" or "False", so it is lowercased to form a JavaScript
			// literal.
			sb.Append("'fixed':").Append(BXAdminPanelHelper.IsFixed.ToString().ToLowerInvariant());
			sb.Append(", 'collapsed':").Append(BXAdminPanelHelper.IsCollapsed.ToString().ToLowerInvariant());
			sb.AppendLine("}");

			foreach (BXHermitagePublicPanelSectionInfo secInfo in this.Info.Sections)
			{
				foreach (BXHermitagePublicPanelMenuInfo menuInfo in secInfo.Menus)
				{
					// pop-up menu including pop-up item container
					if (menuInfo.Popup == null ||
						menuInfo.Popup.ItemCount == 0)
						continue;

					// Sorted before ToJson, so the emitted menu follows the item order.
					menuInfo.Popup.SortItems();

					sb.AppendLine("BX.admin.panel.RegisterButton({");
					sb.Append("'ID':'").Append(this.GetImageButtonClientID(menuInfo.Id)).Append("'");
					sb.Append(", 'TYPE':").Append(
						menuInfo.Size == BXHermitagePublicPanelMenuSize.Large ? "'BIG'" : "'SMALL'");
					// Hover class: large buttons use the icon hover. Small buttons use the text
					// hover when a default item exists, since the arrow then has its own hover,
					// and the whole-button hover otherwise.
					sb.Append(", 'HOVER_CSS':'").Append(
						menuInfo.Size == BXHermitagePublicPanelMenuSize.Large
							? "bx-panel-button-icon-hover"
							: menuInfo.GetPopupDefaultItem() != null
								? "bx-panel-small-button-text-hover"
								: "bx-panel-small-button-hover").Append("'");

					sb.Append(", 'HINT':{");
					sb.Append("'TITLE':'").Append(BXJSUtility.JSHEncode(menuInfo.HintTitle)).Append("'");
					sb.Append(", 'TEXT':'").Append(BXJSUtility.JSHEncode(menuInfo.Hint)).Append("'");
					// Small buttons add TARGET 'parent' to their hint.
					if (menuInfo.Size == BXHermitagePublicPanelMenuSize.Small)
						sb.Append(", 'TARGET':'parent'");
					sb.Append("}");

					if (menuInfo.GetPopupDefaultItem() == null)
						sb.Append(", 'MENU':").Append(menuInfo.Popup.ToJson());
					sb.AppendLine("});");

					if (menuInfo.GetPopupDefaultItem() != null)
					{
						sb.AppendLine("BX.admin.panel.RegisterButton({");
						sb.Append("'ID':'").Append(this.GetArrowButtonClientID(menuInfo.Id)).Append("'");
						sb.Append(", 'TYPE':").Append(
							menuInfo.Size == BXHermitagePublicPanelMenuSize.Large ? "'BIG'" : "'SMALL'");
						sb.Append(", 'HOVER_CSS':'").Append(menuInfo.Size == BXHermitagePublicPanelMenuSize.Large
								? "bx-panel-button-text-hover"
								: "bx-panel-small-button-arrow-hover").Append("'");

						// Only a large arrow gets a hint. It uses PopupHint when that is non-empty
						// and otherwise falls back to Hint.
						if (menuInfo.Size == BXHermitagePublicPanelMenuSize.Large)
						{
							sb.Append(", 'HINT':{");
							sb.Append("'TITLE':'").Append(BXJSUtility.JSHEncode(menuInfo.HintTitle)).Append("'");
							sb.Append(", 'TEXT':'").Append(
								BXJSUtility.JSHEncode(menuInfo.PopupHint.Length > 0 ? menuInfo.PopupHint : menuInfo.Hint)
								).Append("'");
							sb.Append("}");
						}

						sb.Append(", 'MENU':").Append(menuInfo.Popup.ToJson());
						sb.AppendLine("});");
					}
				}
			}

			writer.Write("<script type=\"text/javascript\">");
			writer.Write(sb.ToString());

			// Every collected anchor gets a click handler that cancels the default navigation to
			// "#".
			foreach (string id in this.RequirePreventDefaultElIdList)
			{
				writer.Write("BX.bind(document.getElementById('");
				writer.Write(BXJSUtility.Encode(id));
				writer.Write("'),'click',function(e){ BX.eventReturnFalse(e); });");
			}

			// The goodbye dialog script is emitted at most once. Resetting the current instance
			// stops another render from showing it again.
			BXDialogGoodbyeWindow goodbyeWindow = BXDialogGoodbyeWindow.GetCurrent();
			if (goodbyeWindow != null)
			{
				goodbyeWindow.ClientType = BXPageAsDialogClientType.WindowManager9;
				writer.Write(goodbyeWindow.GenerateClientScriptForShow(false));
				BXDialogGoodbyeWindow.SetCurrent(null);
			}

			writer.Write("</script>");
		}

		/// <summary>
		/// The pattern is ClientID, menu ID and suffix joined by the separator, for example
		/// "panel_edit_ImgBtn". The markup and the script both call this method, so their IDs
		/// match.
		/// </summary>
		private string GetImageButtonClientID(string menuId)
		{
			return this.ClientID + this.ClientIDSeparator + menuId + this.ClientIDSeparator + "ImgBtn";
		}

		/// <summary>
		/// Uses the same pattern as the image button but with the suffix "ArwBtn".
		/// </summary>
		private string GetArrowButtonClientID(string menuId)
		{
			return this.ClientID + this.ClientIDSeparator + menuId + this.ClientIDSeparator + "ArwBtn";
		}

		/// <summary>
		/// Replaces every case-insensitive match, rescanning from the start after each one. For
		/// example, "New#br#Page" becomes "New" + replace + "Page". A null or empty source returns
		/// empty, an empty param returns the source, and a null replace deletes each match.
		/// </summary>
		private string ReplaceString(string source, string param, string replace)
		{
			if (string.IsNullOrEmpty(source))
				return string.Empty;

			if (string.IsNullOrEmpty(param))
				return source;

			int removePos = 0;
			while ((removePos = source.IndexOf(param, StringComparison.OrdinalIgnoreCase)) >= 0)
			{
				source = source.Substring(0, removePos) + (replace ?? String.Empty) +
					source.Substring(removePos + param.Length);
			}
			return source;
		}

		/// <summary>
		/// Returns true as soon as any menu in any section has InfluencePublicPanelVisibility set.
		/// Each entry of section.Controls is cast to BXPublicPanelMenu.
		/// </summary>
		private bool CalculateVisibility(BXPublicPanelMenuSectionList sectionList)
		{
			foreach (BXPublicPanelMenuSection section in sectionList)
			{
				foreach (BXPublicPanelMenu menu in section.Controls)
				{
					if (menu.InfluencePublicPanelVisibility)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Caches the final admin link for the life of this instance.
		/// </summary>
		private string adminUrl;
		private string PrepareAdminUrl()
		{
			if (this.adminUrl != null)
				return this.adminUrl;

			// The query parameter is tried first, then the session value.
			if (string.IsNullOrEmpty(this.adminUrl = HttpContext.Current.Request.QueryString["back_url_admin"]))
				this.adminUrl = (HttpContext.Current.Session["back_url_admin"] ?? String.Empty).ToString();

			if (!string.IsNullOrEmpty(this.adminUrl))
			{
				// Keeps only the first comma-separated part, because repeated query keys come back
				// comma-joined. For example, "/a,/b" becomes "/a".
				this.adminUrl = this.adminUrl.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0];
			}

			// Without a stored URL the admin root is used. Otherwise the URL is saved in the
			// session so later requests without the query parameter reuse it.
			if (string.IsNullOrEmpty(this.adminUrl))
				this.adminUrl = VirtualPathUtility.ToAbsolute("~/nordenex/admin/");
			else
				HttpContext.Current.Session["back_url_admin"] = this.adminUrl;

			// A relative URL is resolved against the current page URL.
			Uri adminUri = new Uri(this.adminUrl, UriKind.RelativeOrAbsolute);
			if (!adminUri.IsAbsoluteUri)
				adminUri = new Uri(BXSefUrlManager.CurrentUrl, adminUri);
			// Adds back_url_pub, drops back_url_admin and keeps only the path and query. The
			// scheme and host are not included in the link.
			var parameters = HttpUtility.ParseQueryString(adminUri.Query);
			parameters["back_url_pub"] = this.PrepareBackUrl();
			parameters.Remove("back_url_admin");
			return (this.adminUrl = adminUri.AbsolutePath + "?" + parameters.ToString());
		}

		private string backUrl;
		/// <summary>
		/// Example: "/a?x=1&amp;back_url_pub=/b" gives "/a?x=1". When only the two back-URL
		/// parameters were present, just "/a" is returned. The result is cached like adminUrl.
		/// </summary>
		private string PrepareBackUrl()
		{
			if (this.backUrl != null)
				return this.backUrl;

			Uri currentUrl = BXSefUrlManager.CurrentUrl;
			if (string.IsNullOrEmpty(currentUrl.Query))
				return (this.backUrl = currentUrl.AbsolutePath);

			var parameters = HttpUtility.ParseQueryString(currentUrl.Query);
			parameters.Remove("back_url_admin");
			parameters.Remove("back_url_pub");

			return (this.backUrl = parameters.Count > 0
				? currentUrl.AbsolutePath + "?" + parameters.ToString()
				: currentUrl.AbsolutePath);
		}
	}
}
