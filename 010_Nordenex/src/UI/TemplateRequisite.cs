/*
 * Provides one placeholder control per page that sets up page-wide client support. During Init it
 * stores itself in Page.Items, where GetCurrent finds it, and defers the rest to the page's
 * InitComplete. At that point it validates the CSRF token and decides whether a script manager is
 * enabled. It also makes sure a BXScriptManagerProxy exists and creates its children: the admin
 * front-end panel for signed-in users, and a hidden UpdatePanel when a ScriptManager is present.
 * When a component calls RegisterAjaxifyerScript, PreRender emits script that makes marked links
 * post back through that hidden panel. Render then writes the hidden ACTUAL_PAGE_URL field, the
 * spread cookies and the CSRF hidden field.
 */
using Nordenex.Security;
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Configuration;
using Nordenex.Services.Text;
using Nordenex.Services;

namespace Nordenex.UI
{
	public class TemplateRequisite : PlaceHolder, INamingContainer
	{
		#region Fields
		private PlaceHolder customPlaceholder;
		private UpdatePanel up;
		/// <summary>
		/// This is only a request from components; the script is emitted only if the hidden
		/// UpdatePanel was also created.
		/// </summary>
		private bool scriptRequired;
		/// <summary>
		/// Decided in PageInitComplete and changed by RequireScriptManager; it is also passed to a
		/// newly created proxy.
		/// </summary>
		private bool enableScriptManager;
		/// <summary>
		/// Set once the AJAX script is registered, so Render writes the hidden field that the
		/// script's PageTransfer function fills.
		/// </summary>
		private bool ajaxifyerRequired;
		private bool forceScriptManager;
		private PlaceHolder componentPanelPlaceHolder;
		/// <summary>
		/// Stays false when the panel is never added, for example for anonymous users.
		/// </summary>
		private bool isPublicPanelVisible;
		#endregion


		#region Properties
		/// <summary>
		/// When true, the script manager is turned on even if the page mode is Disabled, because
		/// this is checked after the mode has been applied.
		/// </summary>
		public bool ForceCreateScriptManager
		{
			get
			{
				return forceScriptManager;
			}
			set
			{
				forceScriptManager = value;
			}
		}
		#endregion


		#region Overridables
		protected override void OnInit(EventArgs e)
		{
			if (DesignMode)
				return;

			Page page = Page;

			if (page == null)
				throw new InvalidOperationException("Could not find page!");

			// A second instance on the same page throws, because Page.Items holds only one entry
			// under this type key.
			if (GetCurrent(page) != null)
				throw new InvalidOperationException("Only one TemplateRequisite is allowed on page!");

			page.Items[typeof(TemplateRequisite)] = this;

			// The main work is deferred to InitComplete, after every control has run Init, so the
			// ScriptManager lookup there can see managers declared anywhere on the page.
			page.InitComplete += PageInitComplete;

			base.OnInit(e);
		}

		private void PageInitComplete(
			Object sender,
			EventArgs e)
		{
			BXPublicPage bxPage = sender as BXPublicPage;

			// The CSRF check runs on every page that is not a BXPublicPage, and on a BXPublicPage
			// only when it enables validation; an explicit token takes precedence over validating
			// the post.
			if (bxPage == null || bxPage.EnableCsrfValidation)
			{
				if (bxPage != null && bxPage.CsrfTokenToValidate != null)
					Security.BXCsrfToken.ValidateToken(bxPage.CsrfTokenToValidate);
				else
					Security.BXCsrfToken.ValidatePost();
			}
			
			if (bxPage == null)
				return;

			// Auto mode can only switch the flag on, when a ScriptManager already exists, while an
			// explicit mode overwrites any earlier RequireScriptManager call; for example, a call
			// with true followed by mode Disabled with no force leaves the manager off.
			if (bxPage.ScriptManagerMode == BXScriptManagerMode.Auto)
			{
				if (this.enableScriptManager == false 
					&& ScriptManager.GetCurrent(bxPage) != null)
				{
					this.enableScriptManager = true;
				}
			}
			else
			{
				this.enableScriptManager = bxPage.ScriptManagerMode == BXScriptManagerMode.Enabled;
			}

			if (this.enableScriptManager == false && this.ForceCreateScriptManager)
				this.enableScriptManager = true;
				
			// The proxy is created even when the manager is off, so RequireScriptManager can later
			// flip its Enabled flag.
			PrepareScriptManagerProxy();

			// Children are built here rather than at render time; CreateChildControls returns
			// early unless the parent is the HtmlForm.
			this.EnsureChildControls();
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			if (enableScriptManager)
				BXPage.Styles.RequirePublicStyles();

			// Nothing is emitted unless a component asked for the script and RegisterScripts
			// created the UpdatePanel.
			if (!scriptRequired || up == null)
				return;

			ScriptManager manager = ScriptManager.GetCurrent(Page);
			ScriptManager managerack = manager;
			// The script is registered only on full page loads; during an asynchronous postback
			// ajaxifyerRequired stays false, so Render omits the hidden field.
			if (manager != null && !managerack.IsInAsyncPostBack)
			{
				ajaxifyerRequired = true;
				StringBuilder sb = new StringBuilder();

				// AJAXifyComponent rewires every anchor marked enableajax inside the given element
				// so that a click calls PageTransfer, and it restyles the anchor with a dashed
				// underline unless noajaxstyle is present; PageTransfer stores the href in
				// ACTUAL_PAGE_URL, posts back and returns false to cancel normal navigation.
				sb.Append(@"function AJAXifyComponent(updatePanel)
{
	if (!updatePanel)
		return;
	var aAjax = updatePanel.getElementsByTagName('a');
	for (var ii = 0; ii < aAjax.length; ii++)
	{
		if (aAjax[ii].getAttribute('enableajax') != null)
		{
			aAjax[ii].onclick = function(){return PageTransfer(this.getAttribute('href'))};
			if (aAjax[ii].getAttribute('noajaxstyle') == null)
			{
				aAjax[ii].style.textDecoration  = 'none';
				aAjax[ii].style.borderBottom = '1px dashed';
			}
		}
	}
}

function PageTransfer(href)
{
	var hf = document.getElementById('ACTUAL_PAGE_URL');
	hf.value = href;
	");
				// The postback reference targets the hidden UpdatePanel, which ties the link click
				// to that panel.
				sb.AppendLine(Page.ClientScript.GetPostBackEventReference(new PostBackOptions(up)));
				sb.AppendLine(@"	return false;
}");

				// The fixed key together with typeof(Page) means repeated registrations within one
				// request add the block only once.
				ScriptManager.RegisterClientScriptBlock(
					Page, 
					typeof(Page), 
					"#####COMPONENT_AJAX_SUPPORT#####",
					sb.ToString(),
					true);
			}
		}

		#endregion

		#region Public interface
		/// <summary>
		/// This does nothing when the page has no TemplateRequisite.
		/// </summary>
		public static void RequireScriptManager(Page page, bool require)
		{
			TemplateRequisite tr = GetCurrent(page);
			if (tr != null)
				tr.RequireScriptManager(require);
		}

		/// <summary>
		/// Returns early when the state already matches; otherwise it updates the flag and the
		/// proxy, creating the proxy first if it does not exist yet.
		/// </summary>
		public void RequireScriptManager(bool require)
		{
			if (enableScriptManager == require)
				return;

			this.enableScriptManager = require;
			PrepareScriptManagerProxy().Enabled = require;
		}

		public void RequireScriptManager()
		{
			RequireScriptManager(true);
		}

		/// <summary>
		/// A new proxy is inserted as the first child and then found again through GetCurrent; if
		/// it still cannot be found, the method throws rather than return null.
		/// </summary>
		private BXScriptManagerProxy PrepareScriptManagerProxy()
		{
			BXScriptManagerProxy proxy = BXScriptManagerProxy.GetCurrent(Page);
			if (proxy == null)
			{
				Controls.AddAt(0, new BXScriptManagerProxy(this.enableScriptManager));
				proxy = BXScriptManagerProxy.GetCurrent(Page);
				if (proxy == null)
					throw new InvalidOperationException("Could not create BXScriptManagerProxy");
			}

			return proxy;
		}

		#endregion

		protected override void CreateChildControls()
		{
			if (ChildControlsCreated)
				return;
			// Without the HtmlForm parent, ChildControlsCreated stays false, so a later
			// EnsureChildControls call tries again.
			if (Parent == null || !(Parent is System.Web.UI.HtmlControls.HtmlForm) || Page == null)
				return;
			
			if (Page.User.Identity.IsAuthenticated)
				AddPublicPanel();
			RegisterScripts();

			this.ChildControlsCreated = true;
		}
		
		private void AddPublicPanel()
		{
			BXHermitageFrontEndPanel hfEP = BXHermitageFrontEndPanel.GetCurrent(Page);
			if (hfEP == null)
			{
				hfEP = new BXHermitageFrontEndPanel();

				// A ScriptManager already in first position is kept first and the panel goes right
				// after it; otherwise the panel becomes the first child.
				if (Controls.Count == 0)
					Controls.Add(hfEP);
				else if (Controls[0] is ScriptManager)
				{
					if (Controls.Count > 1)
						Controls.AddAt(1, hfEP);
					else
						Controls.Add(hfEP);
				}
				else
					Controls.AddAt(0, hfEP);

				this.isPublicPanelVisible = hfEP.Visible;
			}

			// The cast assumes the current user is a BXPrincipal and throws InvalidCastException
			// otherwise; the visibility check also applies to a panel that already existed on the
			// page.
			BXPrincipal principal = (BXPrincipal)HttpContext.Current.User;

			// Hide the panel when admin system access is not granted
			if (!principal.Identity.IsAuthenticated ||
			    !principal.IsCanOperate("AccessAdminSystem"))
			{
				hfEP.Visible = false;
			}
			this.isPublicPanelVisible = hfEP.Visible;				      	
		}

		private bool CheckIsFirstChild()
		{
			int Index = Parent.Controls.IndexOf(this);
			if (Index == -1)
				return false;
			for (int i = 0; i < Index; i++)
			{
				LiteralControl literal = Parent.Controls[i] as LiteralControl;
				if (literal == null)
					return false;
				if (!string.IsNullOrEmpty(literal.Text.Trim()))
					return false;
			}
			return true;
		}

		private void RegisterScripts()
		{
			// The UpdatePanel sits inside a zero-size, overflow-hidden div, so it takes no visible
			// space; when no ScriptManager exists, up stays null and the AJAX script is never
			// emitted.
			if (ScriptManager.GetCurrent(this.Page) != null && !BXConfigurationUtility.IsDesignMode)
			{
				System.Web.UI.HtmlControls.HtmlGenericControl fakeDiv =
					new System.Web.UI.HtmlControls.HtmlGenericControl("DIV");

				Controls.Add(fakeDiv);
				fakeDiv.Attributes.Add("style", "width:0px; height:0px; overflow:hidden;");

				up = new UpdatePanel();
				fakeDiv.Controls.Add(up);
				up.RenderMode = UpdatePanelRenderMode.Block;
				up.UpdateMode = UpdatePanelUpdateMode.Conditional;
				up.ID = "UP_AJAX";
				// In Conditional mode the panel refreshes only when Update is called, and this
				// call marks it for refresh in the current request.
				up.Update();
			}
		}

		#region Public methods

		internal void RegisterAjaxifyerScript()
		{
			scriptRequired = true;
		}

		#endregion

		#region Template support

		public class ProgressTemplate : ITemplate
		{
			/// <summary>
			/// Shows a div with class "waitwindow" holding the localized loading text, which is
			/// HTML-encoded before it is inserted.
			/// </summary>
			public void InstantiateIn(Control container)
			{
				System.Web.UI.HtmlControls.HtmlGenericControl div = new System.Web.UI.HtmlControls.HtmlGenericControl("DIV");
				container.Controls.Add(div);
				div.Attributes.Add("class", "waitwindow");
				div.InnerHtml = String.Format("<span>{0}</span>", HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "TemplateRequisite.Loading")));
			}
		}

		#endregion

		private PlaceHolder CreateCustomPlaceHolder()
		{
			PlaceHolder result = new PlaceHolder();
			result.ID = "CUSTOM_PLACEHOLDER";
			this.Controls.Add(result);
			return result;
		}

		/// <summary>
		/// Created on first access and appended after the existing children; the fixed ID allows
		/// only one per instance.
		/// </summary>
		internal PlaceHolder CustomPlaceHolder
		{
			get
			{
				if (this.customPlaceholder == null)
				{
					this.customPlaceholder = this.CreateCustomPlaceHolder();
				}
				return this.customPlaceholder;
			}
		}

		private PlaceHolder CreateComponentPanelPlaceHolder()
		{
			PlaceHolder result = new PlaceHolder();
			result.ID = "COMPONENT_PANEL_PLACEHOLDER";
			this.Controls.Add(result);
			return result;
		}

		/// <summary>
		/// Works the same way as CustomPlaceHolder: it is created lazily on first access and
		/// appended as the last child.
		/// </summary>
		internal PlaceHolder ComponentPanelPlaceHolder
		{
			get
			{
				if (this.componentPanelPlaceHolder == null)
				{
					this.componentPanelPlaceHolder = this.CreateComponentPanelPlaceHolder();
				}
				return this.componentPanelPlaceHolder;
			}
		}

		/// <summary>
		/// The children render first, then the hidden URL field (only when the AJAX script was
		/// registered), then the flushed spread cookies and the CSRF hidden field, which are
		/// written on every render.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			base.Render(writer);
			if (this.ajaxifyerRequired)
				writer.Write(@"<input type=""hidden"" name=""ACTUAL_PAGE_URL"" id=""ACTUAL_PAGE_URL"" value="""" />");
			writer.Write(BXSpreadCookies.Flush());
			writer.Write(BXCsrfToken.RenderAsHiddenField());
		}

		static private string RenderCsrfToken(HttpContext context)
		{
			return BXCsrfToken.RenderAsHiddenField();
		}

		/// <summary>
		/// Throws on a null page and returns null when no instance has registered itself.
		/// </summary>
		static public TemplateRequisite GetCurrent(Page page)
		{
			if (page == null)
				throw new ArgumentNullException("page");

			Type key = typeof(TemplateRequisite);
			if (page.Items.Contains(key) != true)
				return null;

			return page.Items[key] as TemplateRequisite;
		}

		public bool IsPublicPanelVisible
		{
			get
			{
				return this.isPublicPanelVisible;
			}
		}

		/// <summary>
		/// Returns false when the page has no TemplateRequisite; otherwise it returns the value
		/// captured in AddPublicPanel.
		/// </summary>
		public static bool GetCurrentPublicPanelVisiblity(Page page)
		{
			TemplateRequisite current = GetCurrent(page);
			if (current == null)
				return false;

			return current.IsPublicPanelVisible;
		}
	}
}
