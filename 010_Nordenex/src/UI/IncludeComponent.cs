/*
 * Hosts a named component inside a page. On init it checks the name, creates the component through
 * the component manager, copies its own attributes into the component's parameters and adds the
 * component as a child. Depending on the current principal and configuration, it then wraps the
 * component in an admin panel or moves it into an update panel. That step runs at once when a
 * ScriptManager exists, or else at the page's InitComplete. Exceptions during creation or that
 * step are shown as a literal and logged, and a hook adds an edit-parameters item to the public
 * panel's developer tools menu.
 */
#region

using System;
using System.ComponentModel;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Configuration;
using Nordenex.Components;
using Nordenex.IO;
using Nordenex.Main;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.UI.Hermitage;

#endregion

namespace Nordenex.UI
{
    public class IncludeComponent : Control, IAttributeAccessor, INamingContainer
	{
		private string component;
		private BXComponent instance;
		private BXOverrideMode overrideMode;
		private BXHermitageComponentPanel componentPanel;
		private BXPrincipal principal;
		private StateBag _attributeStorage;
		private System.Web.UI.AttributeCollection _attributes;

		public BXOverrideMode OverrideMode
		{
			get { return overrideMode; }
			set { overrideMode = value; }
		}

		public BXComponent Component
		{
			get { return instance; }
		}

        public string ComponentName
        {
            get { return component; }
            set { component = value; }
        }

		public new HttpContext Context
		{
			get { return base.Context; }
		}

        /// <summary>
        /// bool.TryParse accepts "true"/"false" in any case; any other value counts as true only if
        /// it is "Y" or "y", so "yes" or "1" give false, as does a missing attribute.
        /// </summary>
        public bool EnableAjax
        {
            get
            {
                string enableAjax = Attributes["EnableAjax"];
                if (enableAjax != null)
                {
                    bool result;
                    if (!bool.TryParse(enableAjax, out result))
                    {
                        return string.Equals(enableAjax, "Y", StringComparison.OrdinalIgnoreCase);
                    }
                    return result;
                }
                return false;
            }
        }

        /// <summary>
        /// Starts from Parent, so this control itself is never returned; yields the nearest
        /// BXComponent ancestor or null.
        /// </summary>
        internal BXComponent ParentComponent
        {
            get
            {
                for (Control parent = Parent; parent != null; parent = parent.Parent)
                {
                    BXComponent parentComponent = parent as BXComponent;
                    if (parentComponent != null)
                    {
                        return parentComponent;
                    }
                }
                return null;
            }
        }

        public IncludeComponent()
		{
		}

		public IncludeComponent(string componentName, string template)
		{
			component = componentName;
			// The template is stored as an ordinary attribute, so OnInit passes it to the
			// component as the "Template" parameter.
			Attributes["Template"] = template;
		}

        public void SetDesignMode(string value)
		{
			// Attributes are copied to the instance only once, in OnInit, so once the instance
			// exists the value must also be written to its parameters directly.
			Attributes["@designMode"] = value;
			if (instance != null)
			{
				instance.Parameters["@designMode"] = value;
			}
        }

        public void SetDesignSite(string value)
		{
			Attributes["@site"] = value;
			if (instance != null)
			{
				instance.Parameters["@site"] = value;
			}
		}

        public void SetDesignLang(string value)
		{
			Attributes["@lang"] = value;
			if (instance != null)
			{
				instance.Parameters["@lang"] = value;
			}
		}

		private void ShowError(Exception ex)
		{
            Literal literalControl = new Literal();
			// Encode mode HTML-encodes the exception message when the literal renders.
			literalControl.Mode = LiteralMode.Encode;
			if (true != BXOptionManager.GetOption<bool>("main", "ComponentsShowError", defaultValue: true))
			{
				literalControl.Text = ((ex == null) ? BXMain.GetModuleMessage("UI", "ComponentLoadError") : ex.Message);
			}
			Controls.Add(literalControl);
		}

		protected override void Render(HtmlTextWriter writer)
		{
            base.Render(writer);
		}

        protected override void OnInit(EventArgs e)
        {
            // A missing or unknown name shows the error and returns without base.OnInit, adjunct
            // preparation or menu registration.
            if (string.IsNullOrEmpty(ComponentName) || !BXComponentManager.Exists(ComponentName))
            {
                this.ShowError(null);
            }
            else
            {
                // An empty ThreadAbortException handler keeps aborts out of the log; the runtime
                // re-raises them after the handler anyway.
                try
                {
                    if (this.Page == null)
                    {
                        throw new InvalidOperationException("Could not find page!");
                    }
                    this.instance = BXComponentManager.CreateInstance(this.ComponentName);
                    if (this.instance == null)
                    {
                        this.ShowError(null);
                        return;
                    }
                    // Every attribute, including Template, EnableAjax and the "@" design values,
                    // becomes a component parameter of the same key.
                    foreach (string current in this.Attributes.Keys)
                    {
                        this.instance.Parameters[current] = this.Attributes[current];
                    }
                    this.instance.overrideMode = this.overrideMode;
                    // The component shares this control's ID, which the edit dialog later receives
                    // as its id query value.
                    this.instance.ID = this.ID;
                    this.Controls.Add(this.instance);
                    this.instance.IncludeComponent = this;
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    this.ShowError(ex);
                    BXLogService.LogAll(new BXLogMessage(ex, 0, BXLogMessageType.Error, "BXIncludeComponent (" + this.ComponentName + ")"));
                }
                // Adjuncts are prepared even when instance creation failed and instance is still
                // null.
                if (ScriptManager.GetCurrent(Page) != null)
                {
                    this.PrepareComponentAdjuncts();
                }
                else
                {
                    this.Page.InitComplete += delegate(object sender, EventArgs args)
                    {
                        this.PrepareComponentAdjuncts();
                    };
                }
                BXHitEvent.Register("Nordenex.Modules.BXPublicPanel.PopulateMenu", this.PopulatePublicPanelMenu);
                base.OnInit(e);
            }
        }

        private void PopulatePublicPanelMenu(BXCommand command)
        {
            // Returns early unless an instance exists, its Component is null, the user may operate
            // "FileManage" and may view the file that holds the instance's parent template
            // control.
            if (this.instance == null || this.instance.Component != null || !this.Principal.IsCanOperate("FileManage") || !BXSecureIO.CheckView(this.instance.Parent.TemplateControl.AppRelativeVirtualPath))
            {
                return;
            }
            BXCommandResult commandResult;
            if (!command.CommandResultDictionary.TryGetValue("HermitageInfo", out commandResult) || commandResult == null)
            {
                return;
            }
            BXHermitagePublicPanelInfo panelInfo = commandResult.Result as BXHermitagePublicPanelInfo;
            if (panelInfo == null)
            {
                return;
            }
            BXHermitagePublicPanelSectionInfo sectionInfo = panelInfo.EnsureStandardSection(BXHermitagePublicPanelInfo.StandardSections.DeveloperTools.Id);
            // The menu is looked up by a fixed id, so the first hosted component creates it and
            // later ones on the page reuse it, each adding one popup item.
            BXHermitagePublicPanelMenuInfo menuInfo = sectionInfo.GetMenuById("Nordenex.DeveloperTools.Components");
            if (menuInfo == null)
            {
                menuInfo = new BXHermitagePublicPanelMenuInfo("Nordenex.DeveloperTools.Components", BXMain.GetModuleMessage("IncludeComponent.MenuInfo.Caption.Components"))
                {
                    Sort = 0,
                    HintTitle = BXMain.GetModuleMessage("IncludeComponent.MenuInfo.Title.Components"),
                    Hint = BXMain.GetModuleMessage("IncludeComponent.MenuInfo.Hint.Components"),
                    Size = BXHermitagePublicPanelMenuSize.Small,
                    IconCssClass = "bx-panel-components-icon"
                };
                sectionInfo.Menus.Add(menuInfo);
            }
            BXHermitagePopupMenuItem menuItem = menuInfo.Popup.CreateItem();
            menuItem.Title = string.Format("{0} '{1}'", BXComponentPopupMenuInfo.StandardOperationName(BXComponentPopupMenuStandardOperation.EditParameters), this.instance.Title);
            menuItem.Text = this.instance.Title;
            menuItem.IconCssClass = BXComponentPopupMenuInfo.StandardOperationIconCssClass(BXComponentPopupMenuStandardOperation.EditParameters);
            // Placeholders {3} and {4} are filled out of array order: {3} is the site template and
            // {4} the site id. Each value is URL-encoded for the query string and then JS-encoded
            // because it sits inside a single-quoted script string.
            menuItem.ClientClickScript = string.Format("(new BX.CDialogNet({{ 'content_url':'{0}?id={1}&path={2}&site={4}&siteTemplate={3}&clientType=WindowManager' }})).Show();", new object[]
			{
				BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/EditComponentParameters.aspx")),
				BXJSUtility.Encode(HttpUtility.UrlEncode(this.instance.ID)),
				BXJSUtility.Encode(HttpUtility.UrlEncode(this.TemplateControl.AppRelativeVirtualPath)),
				BXJSUtility.Encode(HttpUtility.UrlEncode(BXSite.CurrentTemplate)),
				BXJSUtility.Encode(HttpUtility.UrlEncode(BXSite.Current.TextEncoder.Decode(BXSite.Current.Id)))
			});
        }

		private void PrepareComponentAdjuncts()
		{
			try
			{
				// The admin panel branch wins; the AJAX wrapper is used only when that branch
				// fails, EnableAjax is true and the show mode is View.
				if (Principal.Identity.IsAuthenticated && Principal.IsCanOperate("AccessAdminSystem") && BXConfigurationUtility.GetHermitageIncludeAreasFlag(null))
				{
					Controls.Add(componentPanel = new BXHermitageComponentPanel(this));
				}
				else if (EnableAjax && BXShowMode.View == BXConfigurationUtility.ShowMode)
				{
					TemplateRequisite.RequireScriptManager(Page, true);
					UpdatePanel updatePanel = new IncludeComponent.AjaxifierUpdatePanel();
					updatePanel.ID = "up_" + ID;
					// Adding the instance to the panel's container removes it from this control's
					// children, so it renders only inside the update panel.
					updatePanel.ContentTemplateContainer.Controls.Add(instance);
					Controls.Add(updatePanel);
				}
			}
			catch (Exception ex)
			{
				ShowError(ex);
				BXLogService.LogAll(new BXLogMessage(ex, 0, BXLogMessageType.Error, "BXIncludeComponent (" + ComponentName + ")"));
			}
		}

		internal BXHermitageComponentPanel ComponentPanel
		{
			get { return componentPanel; }
		}

		protected BXPrincipal Principal
		{
			// Resolved on first use and then cached for the life of this control.
			get { return principal ?? (principal = BXPrincipal.Current); }
		}
		

		#region IAttributeAccessor Members

		string IAttributeAccessor.GetAttribute(string key)
		{
            // Unlike the Attributes getter, this read does not create storage and returns null
            // when no attribute was ever set.
            if (_attributeStorage == null)
            {
                return null;
            }
            return (string)(_attributeStorage[key]);
        }

		void IAttributeAccessor.SetAttribute(string key, string value)
		{
			Attributes[key] = value;
		}

		#endregion

		#region Attributes

        public System.Web.UI.AttributeCollection Attributes
		{
			get
			{
                if (_attributes == null)
                {
                    if (_attributeStorage == null)
                    {
                        // The StateBag is created with ignoreCase true, so "EnableAjax" and
                        // "enableajax" are the same key.
                        _attributeStorage = new StateBag(true);
                        // If view state is already being tracked, the new bag starts tracking too,
                        // so later attribute changes are saved.
                        if (IsTrackingViewState)
                        {
                            ((IStateManager)_attributeStorage).TrackViewState();
                        }
                    }
                    _attributes = new System.Web.UI.AttributeCollection(_attributeStorage);
                }
                return _attributes;
			}
		}

		#endregion


        /// <summary>
        /// Registers the ajaxifier script during init, then at render queues a startup script that
        /// hands this panel's element to window.AJAXifyComponent.
        /// </summary>
        private class AjaxifierUpdatePanel : UpdatePanel
		{
			protected override void OnInit(EventArgs e)
			{
				base.OnInit(e);
				TemplateRequisite current = TemplateRequisite.GetCurrent(Page);
				if (null != current)
				{
					current.RegisterAjaxifyerScript();
				}
			}

            protected override void Render(HtmlTextWriter writer)
			{
				// The key includes ClientID, so each panel registers its script once; the
				// zero-delay timeout and the existence check let the call run after the page
				// finishes and skip it when the function is absent.
				ScriptManager.RegisterStartupScript(this, GetType(), ClientID + "_AJAXIFY", string.Format("window.setTimeout(function(){{ if (window.AJAXifyComponent) {{ window.AJAXifyComponent(document.getElementById('{0}')); }} }}, 0);", ClientID), true);
				base.Render(writer);
			}
		}
	}
}
