/*
 * Serves as the base page for pages shown as dialogs through a BXPageAsDialogBehaviour control
 * placed directly in the server form. OnInit finds that control and subscribes to it; when it asks
 * for data, the page supplies a title, a description built from the description properties,
 * paragraphs and ShowError entries, and itself as the content. OnLoad sends users who fail
 * authentication or CheckUserAuthorization to the login dialog, parking subclass parameters in
 * session until the next authorized request. Close, Refresh, Redirect and SwitchToDialog write a
 * client script stub and end the response.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.SessionState;
using Nordenex.Services;
using Nordenex.DataTypes;

namespace Nordenex.UI
{
    public class BXDialogPage : BXPage
    {
        #region .Const

        private const int KS_GoodbyeMessageTimeout = 1800; // 1.8 sec

        #endregion

        #region .Fields

        private List<String> errorParagraphs;
        /// <summary>
        /// ShowError increments this alongside errorParagraphs; GetParagraphs uses it to decide
        /// whether to merge errors.
        /// </summary>
        private int errorCount;
        /// <summary>
        /// Set in OnInit; before then, GetClientType falls back to BXPageAsDialogHelper.
        /// </summary>
        private BXPageAsDialogBehaviour behaviour;
        private List<String> descriptionParagraphs;
        private String descriptionIconClass = String.Empty;
        private String descriptionIconImageUrl = String.Empty;
        private String descriptionTitle = String.Empty;
        private String descriptionContent = String.Empty;
        private String descriptionNotes = String.Empty;

        #endregion

        #region .Properties

        /// <summary>
        /// Default timeout for the Refresh, Close and Redirect overloads that take none: -1 for
        /// WindowManager9 clients, otherwise 1800.
        /// </summary>
        public int GoodbyeMessageTimeout
        {
            get
            {
                if (this.GetClientType() == BXPageAsDialogClientType.WindowManager9)
                    return -1;
                else
                    return KS_GoodbyeMessageTimeout;
            }
        }

        protected BXPageAsDialogBehaviour Behaviour
        {
            get { return this.behaviour; }
        }

        #endregion

        #region .Contructors

        public BXDialogPage()
            : base()
        {
        }

        #endregion

        #region .Methods

        public BXPageAsDialogClientType GetClientType()
        {
            if (this.behaviour == null)
                return BXPageAsDialogHelper.GetCurrentClientType(this.Page);
            else
                return this.behaviour.ClientType;
        }

        /// <summary>
        /// Created on first access; if never read, the field stays null, which GetParagraphs passes
        /// through.
        /// </summary>
        public IList<String> DescriptionParagraphs
        {
            get
            {
                if (this.descriptionParagraphs == null)
                    this.descriptionParagraphs = new List<String>();
                return this.descriptionParagraphs;
            }
        }

        /// <summary>
        /// The icon class and image URL keep null as given, and the WindowManager9 path skips them
        /// when null or empty. The title, content and notes setters turn null into an empty string.
        /// </summary>
        public String DescriptionIconClass
        {
            get { return this.descriptionIconClass; }
            set { this.descriptionIconClass = value; }
        }

        public String DescriptionIconImageUrl
        {
            get { return this.descriptionIconImageUrl; }
            set { this.descriptionIconImageUrl = value; }
        }

        public String DescriptionTitle
        {
            get { return this.descriptionTitle; }
            set { this.descriptionTitle = value ?? String.Empty; }
        }

        public String DescriptionContent
        {
            get { return this.descriptionContent; }
            set { this.descriptionContent = value ?? String.Empty; }
        }

        public String DescriptionNotes
        {
            get { return this.descriptionNotes; }
            set { this.descriptionNotes = value ?? String.Empty; }
        }

        // Events

        public new event EventHandler Save;

        /// <summary>
        /// Both events hide inherited ones of the same name. They are forwarded from the behaviour
        /// only if a handler is attached by the time the behaviour raises Load, because
        /// behaviour_Load subscribes just then.
        /// </summary>
        public new event EventHandler Cancel;

        /// <summary>
        /// Re-raises with this page as the sender and empty arguments, dropping the behaviour's own
        /// arguments.
        /// </summary>
        private void behaviour_Save(object sender, EventArgs e)
        {
            if (this.Save != null)
                this.Save(this, EventArgs.Empty);
        }

        private void behaviour_Cancel(object sender, EventArgs e)
        {
            if (this.Cancel != null)
                this.Cancel(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fills the dialog sections in a fixed order: title, client-specific description, then
        /// content. An empty page title falls back to the localized NoTitle message. Client types
        /// other than jsPopup and WindowManager9 throw NotSupportedException before the content
        /// section is made.
        /// </summary>
        private void behaviour_OnPopulateData(BXPageAsDialogBaseAdapter sender, BXPageAsDialogBaseAdapter.PopulateDataEventArgs args)
        {
            BXDialogSectionData title = args.Data.CreateSection(BXDialogSectionType.Title);
            String titleText = this.Title;
            if (String.IsNullOrEmpty(titleText))
                titleText = Main.BXMain.GetModuleMessage("NoTitle");
            title.CreateItemFromString(titleText);
            List<String> paragraphs = this.GetParagraphs();
            // jsPopup gets the icon class, image URL and paragraphs inside one description
            // control. WindowManager9 gets separate Icon and IconFile sections when those are set,
            // plus the paragraphs on its description control.
            if (this.GetClientType() == BXPageAsDialogClientType.jsPopup)
            {
                BXDialogStandardDescription descriptionJsPopup = new BXDialogStandardDescription(this.descriptionIconClass,
                    this.descriptionIconImageUrl, paragraphs != null ? paragraphs.ToArray() : new String[] { });
                descriptionJsPopup.ClientType = BXPageAsDialogClientType.jsPopup;
                descriptionJsPopup.Title = this.descriptionTitle;
                descriptionJsPopup.Content = this.descriptionContent;
                descriptionJsPopup.AdditionalNotes = this.descriptionNotes;
                BXDialogSectionData description = args.Data.CreateSectionIfNeed(BXDialogSectionType.Description);
                description.CreateItemFromControl(descriptionJsPopup);
            }
            else if (this.GetClientType() == BXPageAsDialogClientType.WindowManager9)
            {
                if (!String.IsNullOrEmpty(this.descriptionIconClass))
                {
                    BXDialogSectionData icon = args.Data.CreateSectionIfNeed(BXDialogSectionType.Icon);
                    icon.CreateItemFromString(this.descriptionIconClass);
                }
                if (!String.IsNullOrEmpty(this.descriptionIconImageUrl))
                {
                    BXDialogSectionData iconFile = args.Data.CreateSectionIfNeed(BXDialogSectionType.IconFile);
                    iconFile.CreateItemFromString(this.descriptionIconImageUrl);
                }
                BXDialogStandardDescription descriptionWM = new BXDialogStandardDescription();
                descriptionWM.ClientType = BXPageAsDialogClientType.WindowManager9;
                descriptionWM.Title = this.descriptionTitle;
                descriptionWM.Content = this.descriptionContent;
                descriptionWM.AdditionalNotes = this.descriptionNotes;
                descriptionWM.Paragraphs = paragraphs != null ? paragraphs.ToArray() : new String[] { };
                BXDialogSectionData descriptionWMSection = args.Data.CreateSectionIfNeed(BXDialogSectionType.Description);
                descriptionWMSection.CreateItemFromControl(descriptionWM);
            }
            else
                throw new NotSupportedException(String.Format(
                    "BXPageAsDialogClientType:{0} is unknown in current context!", this.GetClientType().ToString("G")));
            BXDialogSectionData content = args.Data.CreateSection(BXDialogSectionType.Content);
            content.CreateItemFromControl(this);
        }

        /// <summary>
        /// Appends errors after the description paragraphs. With two description paragraphs and one
        /// error, the result is a new three-item list, so the description list stays unchanged.
        /// With errors but no description paragraphs, the error list itself is returned. With no
        /// errors, the description list is returned, and it may be null.
        /// </summary>
        private List<String> GetParagraphs()
        {
            List<String> result = this.descriptionParagraphs;
            if (this.errorCount > 0)
            {
                if (this.descriptionParagraphs == null || this.descriptionParagraphs.Count == 0)
                    return this.errorParagraphs;
                result = new List<String>(this.descriptionParagraphs);
                result.AddRange(this.errorParagraphs);
            }
            return result;
        }

        protected override void OnPreRender(EventArgs e)
        {
            this.Response.Expires = 0;
            this.Response.Cache.SetNoStore();
            this.Response.AppendHeader("Pragma", "no-cache");
            base.OnPreRender(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Until the behaviour has started rendering, output goes through it; once it has, the
            // page renders its own markup. OnInit sets the behaviour or fails the request before
            // this point.
            if (!this.behaviour.IsRenderingStarted)
                this.behaviour.RenderControl(writer);
            else
                base.Render(writer);
        }

        /// <summary>
        /// Searches only the direct children of the server form, and the first
        /// BXPageAsDialogBehaviour found is used; a missing form or behaviour throws
        /// InvalidOperationException. The found behaviour gets its Save and Cancel buttons enabled
        /// and the populate and Load handlers attached.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            HtmlForm form = this.Page.Form;
            if (form == null)
                throw new InvalidOperationException("Page must contain server form!!");
            BXPageAsDialogBehaviour bhv;
            foreach (Control child in form.Controls)
            {
                bhv = child as BXPageAsDialogBehaviour;
                if (bhv != null)
                {
                    this.behaviour = bhv;
                    this.behaviour.EnableSaveButton = true;
                    this.behaviour.EnableCancelButton = true;
                    this.behaviour.OnPopulateData += this.behaviour_OnPopulateData;
                    this.behaviour.Enabled = true;
                    this.behaviour.Load += new EventHandler(behaviour_Load);
                    return;
                }
            }
            throw new InvalidOperationException("Form must contain BXPAgeAsDialogBehaviour");
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // Failing either check stores subclass parameters in session under the bag name,
                // when the subclass supplies one. It then switches to the login dialog with the
                // encoded raw URL as ReturnURL, and WindowManager9 clients also get
                // clientType=WindowManager. Login.aspx is made absolute, so an app at /shop gets
                // /shop/nordenex/dialogs/Login.aspx.
                if (!BXUser.Identity.IsAuthenticated || !this.CheckUserAuthorization())
                {
                    HttpSessionState session = this.Session;
                    if (session != null)
                    {
                        String settingsBagName = this.GetParametersBagName();
                        if (!String.IsNullOrEmpty(settingsBagName))
                        {
                            BXParamsBag<String> settingsBag = new BXParamsBag<String>();
                            this.ExternalizeParameters(settingsBag);
                            session[settingsBagName] = settingsBag;
                        }
                    }
                    this.SwitchToDialog(
                        String.Format(this.GetClientType() == BXPageAsDialogClientType.WindowManager9 ?
                            "{0}?ReturnURL={1}&clientType=WindowManager" : "{0}?ReturnURL={1}",
                            VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/Login.aspx"),
                            HttpUtility.UrlEncode(this.Request.RawUrl)),
                        null,
                        HttpUtility.HtmlEncode(Services.BXLoc.GetModuleMessage("main", "BXDialogPage.UserIsNotAuthorized")),
                        BXDialogGoodbyeWindow.LayoutType.Error, 1000);
                }
                else
                {
                    HttpSessionState session = this.Session;
                    if (session != null)
                    {
                        String settingsBagName = this.GetParametersBagName();
                        if (!String.IsNullOrEmpty(settingsBagName))
                        {
                            // After a successful check, the parked bag is restored and then
                            // removed. Format or overflow errors from InternalizeParameters are
                            // ignored and the bag is still removed, so each bag is applied at most
                            // once.
                            BXParamsBag<String> settingsBag = session[settingsBagName] as BXParamsBag<String>;
                            if (settingsBag != null)
                            {
                                try
                                {
                                    this.InternalizeParameters(settingsBag);
                                }
                                catch (FormatException) { }
                                catch (OverflowException) { }
                                session.Remove(settingsBagName);
                            }
                        }
                    }
                }
            }
            catch (System.Threading.ThreadAbortException) { }
            catch (Exception exc)
            {
                // The ThreadAbortException raised by Response.End inside SwitchToDialog is caught
                // separately so it is not shown as an error; the runtime rethrows it after that
                // catch. Any other failure closes the dialog with the message in error layout and
                // timeout -1.
                this.Close(exc.Message, BXDialogGoodbyeWindow.LayoutType.Error, -1);
            }
        }

        /// <summary>
        /// Subclasses return false to send even an authenticated user to the login dialog.
        /// </summary>
        protected virtual bool CheckUserAuthorization()
        {
            return true;
        }

        /// <summary>
        /// Null or empty turns off saving and restoring parameters across login.
        /// </summary>
        protected virtual String GetParametersBagName()
        {
            return null;
        }

        /// <summary>
        /// Called before the login switch to copy page state into the bag stored in session;
        /// InternalizeParameters reads it back after login.
        /// </summary>
        protected virtual void ExternalizeParameters(BXParamsBag<String> paramsBag)
        {
        }

        protected virtual void InternalizeParameters(BXParamsBag<String> paramsBag)
        {
        }
        
        void behaviour_Load(object sender, EventArgs e)
        {
            if (this.Save != null)
                this.behaviour.Save += new EventHandler(this.behaviour_Save);
            if (this.Cancel != null)
                this.behaviour.Cancel += new EventHandler(this.behaviour_Cancel);
        }

        public void Refresh(String goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout)
        {
            this.Refresh(goodByeMessage, layout, this.GoodbyeMessageTimeout);
        }

        /// <summary>
        /// Adds the goodbye window only for a non-empty message, HTML-encoded first. Response.End
        /// stops the request, so code after a Refresh call does not run.
        /// </summary>
        public void Refresh(String goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeout)
        {
            HttpContext.Current.Response.StatusCode = 200;
            HttpContext.Current.Response.ContentType = "text/html";
            HttpContext.Current.Response.Write(BXPageAsDialogHelper.GetClientRefreshDocumentStub(
                !String.IsNullOrEmpty(goodByeMessage) ? new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(goodByeMessage), timeout, layout) : null, this.GetClientType()));
            HttpContext.Current.Response.End();
        }

        public void Close()
        {
            this.Close(null);
        }

        public void Close(String goodByeMessage)
        {
            this.Close(goodByeMessage, BXDialogGoodbyeWindow.LayoutType.Success);
        }

        public void Close(String goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout)
        {
            this.Close(goodByeMessage, layout, this.GoodbyeMessageTimeout);
        }

        /// <summary>
        /// Unlike Refresh and Redirect, this always builds a goodbye window, even for a null
        /// message. On postback the stub closes the dialog; on a first request it suppresses
        /// showing it.
        /// </summary>
        public void Close(String goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeout)
        {
            BXDialogGoodbyeWindow goodbye = new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(goodByeMessage), timeout, layout);
            goodbye.ClientType = this.GetClientType();
            HttpContext.Current.Response.StatusCode = 200;
            HttpContext.Current.Response.ContentType = "text/html";
            HttpContext.Current.Response.Write(this.IsPostBack ?
                BXPageAsDialogHelper.GetClientCloseDialogDocumentStub(goodbye, this.GetClientType()) : BXPageAsDialogHelper.GetClientSuppressShowDocumentStub(goodbye, this.GetClientType()));
            HttpContext.Current.Response.End();
        }

        public void Redirect(String url)
        {
            this.Redirect(url, null);
        }

        public void Redirect(String url, String goodByeMessage)
        {
            this.Redirect(url, goodByeMessage, BXDialogGoodbyeWindow.LayoutType.Success);
        }

        public void Redirect(String url, String goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout)
        {
            this.Redirect(url, goodByeMessage, layout, this.GoodbyeMessageTimeout);
        }

        /// <summary>
        /// Follows the same pattern as Refresh, with the target URL passed to the redirect stub.
        /// </summary>
        public void Redirect(String url, String goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeout)
        {
            HttpContext.Current.Response.StatusCode = 200;
            HttpContext.Current.Response.ContentType = "text/html";
            HttpContext.Current.Response.Write(
                BXPageAsDialogHelper.GetClientRedirectDocumentStub(url,
                    !String.IsNullOrEmpty(goodByeMessage) ? new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(goodByeMessage), timeout, layout) : null, this.GetClientType()));
            HttpContext.Current.Response.End();
        }

        /// <summary>
        /// Wraps each entry in the errortext font class; entries appear after the description
        /// paragraphs when the dialog data is populated.
        /// </summary>
        public void ShowError(String errorText)
        {
            if (this.errorParagraphs == null)
                this.errorParagraphs = new List<string>();
            this.errorParagraphs.Add(String.Format("<font class=\"errortext\">{0}</font>", Encode(errorText)));
            ++this.errorCount;
        }

        /// <summary>
        /// Counts the stored error entries, which matches errorCount because ShowError is the only
        /// place either changes.
        /// </summary>
        public int ErrorsCount
        {
            get
            {
                if (this.errorParagraphs != null)
                    return this.errorParagraphs.Count;
                else
                    return 0;
            }
        }
        
        /// <summary>
        /// Only jsPopup clients receive the goodbye window, and here goodByeMessage is written
        /// without HTML encoding; OnLoad encodes its message before passing it. Other client types
        /// get null, and the message, layout and timeout go unused.
        /// </summary>
        public void SwitchToDialog(String url, BXDialogSettings settings, String goodByeMessage,
            BXDialogGoodbyeWindow.LayoutType layout, int timeout)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.StatusCode = 200;
            response.ContentType = "text/html";
            if (this.GetClientType() == BXPageAsDialogClientType.jsPopup)
                response.Write(
                    BXPageAsDialogHelper.GetClientSwitchDialogDocumentStub(url, new BXDialogGoodbyeWindow(goodByeMessage, timeout, layout), settings, BXPageAsDialogClientType.jsPopup));
            else
                response.Write(
                    BXPageAsDialogHelper.GetClientSwitchDialogDocumentStub(url, null, settings, this.GetClientType()));
            response.End();
        }

        #endregion
    }
}
