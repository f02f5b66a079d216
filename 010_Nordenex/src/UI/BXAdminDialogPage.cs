/*
 * An admin page base that runs as a popup dialog when the query string has mode=dlg. In that mode
 * it switches to the dialog master page, finds a BXPageAsDialogBehaviour among the form's direct
 * children and hands rendering to it. The behaviour calls back to fill the title, description and
 * content, and on save this class calls ValidateDialogData and then SaveDialogData, which
 * subclasses override. Close, Refresh and Redirect end the response with a client script stub that
 * may show an HTML-encoded goodbye message.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Diagnostics.CodeAnalysis;

using Nordenex;
using Nordenex.IO;
using Nordenex.UI;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.Security;

namespace Nordenex.UI
{
    public class BXAdminDialogPage : BXAdminPage
    {
        private bool? dialogMode = null;
        private bool isAjaxPostBack;

        public bool DialogMode
        {
            get 
            {
                // Computed once per page and cached. The match ignores case, so "DLG" also counts,
                // and a missing mode parameter gives false.
                if (!dialogMode.HasValue)
                    dialogMode = string.Equals(Request["mode"], "dlg", StringComparison.OrdinalIgnoreCase);

                return dialogMode.Value;
            }
        }

        public bool IsAjaxPostBack
        {
            get
            {
                return isAjaxPostBack;
            }
        }

        private BXPageAsDialogBehaviour behaviour = null;

        public BXPageAsDialogBehaviour Behaviour
        {
            get { return behaviour; }
        }

        protected override void OnPreInit(EventArgs e)
        {
            if (DialogMode)
            {
                // This must happen in PreInit, because ASP.NET rejects MasterPageFile changes
                // after that stage.
                this.MasterPageFile = "~/nordenex/admin/AdminDialogMasterPage.master";
            }

            base.OnPreInit(e);
        }

        protected override void OnInit(EventArgs e)
        {
            ScriptManager scriptManager = ScriptManager.GetCurrent(this);
            // Without a ScriptManager on the page, this is always false.
            isAjaxPostBack = scriptManager != null && scriptManager.IsInAsyncPostBack;
            base.OnInit(e);

            // The behaviour is wired only for full dialog-mode requests; during an async postback
            // it stays null.
            if (!DialogMode || isAjaxPostBack)
                return;

            HtmlForm form = this.Form;
            if (form == null)
            {
                throw new InvalidOperationException("Page must contain server form!");
            }
            // Only direct children of the form are searched, and the first behaviour found is
            // used.
            foreach (Control c in form.Controls)
            {
                BXPageAsDialogBehaviour bha = c as BXPageAsDialogBehaviour;
                if (bha != null)
                {
                    behaviour = bha;
                    behaviour.Enabled = true;
                    behaviour.ButonSetLayout = BXPageAsDialogButtonSetLayout.SaveCancel;
                    behaviour.OnPopulateData += new BXPageAsDialogBaseAdapter.PopulateDataEventHandler(behaviour_OnPopulateData);
                    // The Save handler is attached when the behaviour loads, not here.
                    behaviour.Load += new EventHandler(behaviour_Load);
                    break;
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (Form != null) 
            {
                // Posting back to the raw URL keeps the query string, including mode=dlg, so the
                // postback stays in dialog mode.
                Form.Action = Request.RawUrl;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Normal page output is used for async postbacks, outside dialog mode, or when no
            // behaviour was found.
            if (isAjaxPostBack || !this.DialogMode || this.behaviour == null)
            {
                base.Render(writer);
                return;
            }
            // The first render is delegated to the behaviour; once IsRenderingStarted is true,
            // later calls produce the normal page output instead.
            if (!this.behaviour.IsRenderingStarted)
            {
                this.behaviour.RenderControl(writer);
            }
            else
            {
                base.Render(writer);
            }
        }

        /// <summary>
        /// The sections are filled in a fixed order: title, then description, then content. Null
        /// data throws.
        /// </summary>
        protected virtual void PopulateDialog(BXDialogData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            this.PrepareDialogTitle(data);
            this.PrepareDialogDescription(data);
            this.PrepareDialogContent(data);
        }

        protected virtual void PrepareDialogTitle(BXDialogData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            BXDialogSectionData section = data.CreateSection(BXDialogSectionType.Title);
            // The page title is HTML-decoded before being added as section text. An empty title
            // falls back to the module's "NoTitle" message.
            string text = HttpUtility.HtmlDecode(Title);
            if (string.IsNullOrEmpty(text))
            {
                text = Nordenex.Main.BXMain.GetModuleMessage("NoTitle");
            }
            section.CreateItemFromString(text);
        }

        protected virtual void PrepareDialogDescription(BXDialogData data)
        {
        }

        protected virtual void PrepareDialogContent(BXDialogData data)
        {
        }

        protected void behaviour_OnPopulateData(BXPageAsDialogBaseAdapter sender, BXPageAsDialogBaseAdapter.PopulateDataEventArgs args)
        {
            // Ignores events from any sender other than the behaviour this page wired up.
            if (behaviour != null && object.ReferenceEquals(behaviour, sender as BXPageAsDialogBehaviour))
            {
                this.PopulateDialog( args.Data );
            }
        }

        protected void behaviour_Load(object sender, EventArgs e)
        {
            behaviour.Save += new EventHandler(behaviour_Save);
        }

        protected void behaviour_Save(object sender, EventArgs e)
        {
            // SaveDialogData runs only when validation passes, and the default validation always
            // passes.
            if (this.ValidateDialogData())
            {
                this.SaveDialogData();
            }
        }

        protected virtual bool ValidateDialogData()
        {
            return true;
        }

        protected virtual void SaveDialogData()
        {
        }

        /// <summary>
        /// Writes a close-dialog stub on postback and a suppress-show stub on the first request,
        /// then ends the response. An empty message means no goodbye window. Behaviour.ClientType
        /// is read, so this needs the behaviour found in OnInit.
        /// </summary>
        protected void Close(string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeToLive)
        {
            BXDialogGoodbyeWindow gbw = null;
            if (!string.IsNullOrEmpty(goodByeMessage))
            {
                gbw = new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(goodByeMessage), timeToLive, layout);
                gbw.ClientType = this.Behaviour.ClientType;
            }

            HttpContext.Current.Response.StatusCode = 200;
            HttpContext.Current.Response.ContentType = "text/html";
            HttpContext.Current.Response.Write(this.IsPostBack
                ? BXPageAsDialogHelper.GetClientCloseDialogDocumentStub(gbw, this.Behaviour.ClientType, false)
                : BXPageAsDialogHelper.GetClientSuppressShowDocumentStub(gbw, this.Behaviour.ClientType, false) );
            HttpContext.Current.Response.End();
        }

        /// <summary>
        /// Writes a stub that tells the client to refresh, then ends the response, so nothing after
        /// this call runs.
        /// </summary>
        public void Refresh(string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeToLive)
        {
            BXDialogGoodbyeWindow gbw = null;
            if (!string.IsNullOrEmpty(goodByeMessage))
            {
                gbw = new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(goodByeMessage), timeToLive, layout);
                gbw.ClientType = this.Behaviour.ClientType;
            }

            HttpContext.Current.Response.StatusCode = 200;
            HttpContext.Current.Response.ContentType = "text/html";
            HttpContext.Current.Response.Write(BXPageAsDialogHelper.GetClientRefreshDocumentStub(gbw, this.Behaviour.ClientType));
            HttpContext.Current.Response.End();
        }

        /// <summary>
        /// Writes a stub that redirects the client to url, with the optional encoded goodbye
        /// window, then ends the response.
        /// </summary>
        public void Redirect(string url, string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeToLive)
        {
            BXDialogGoodbyeWindow gbw = null;
            if (!string.IsNullOrEmpty(goodByeMessage))
            {
                gbw = new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(goodByeMessage), timeToLive, layout);
                gbw.ClientType = this.Behaviour.ClientType;
            }

            HttpContext.Current.Response.StatusCode = 200;
            HttpContext.Current.Response.ContentType = "text/html";
            HttpContext.Current.Response.Write(BXPageAsDialogHelper.GetClientRedirectDocumentStub(url, gbw, this.Behaviour.ClientType));
            HttpContext.Current.Response.End();
        }
    }
}
