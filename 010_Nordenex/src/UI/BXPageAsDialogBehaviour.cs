/*
 * Turns a page into a dialog when the request query string contains a "dialog" parameter. By
 * default it shows Save/Cancel buttons and maps button clicks to five events. Enabled falls back
 * to that query-string check unless it has been set explicitly. The obsolete static members
 * forward to BXPageAsDialogHelper, mostly with the jsPopup client type. For each click, the
 * matching event is raised before the base class handling, and handler detection and the supported
 * layouts are overridden to match the five events.
 */
using System;
using System.Web;
using System.Drawing.Design;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Nordenex.UI
{
    public class BXPageAsDialogBehaviour : BXPageAsDialogBaseAdapter
    {
        public BXPageAsDialogBehaviour()
            :
                base()
        {
            // Save/Cancel is the starting layout and is one of the four layouts accepted by
            // IsButtonSetLayoutSupported.
            ButtonSet.Layout = BXPageAsDialogButtonSetLayout.SaveCancel;
        }

        public event EventHandler Save;
        public event EventHandler Cancel;
        public event EventHandler Yes;
        public event EventHandler No;
        public event EventHandler Continue;

        /// <summary>
        /// Query-string key tested by IsEnabled. Only the key's presence matters, so an empty value
        /// as in ?dialog= also enables dialog mode.
        /// </summary>
        public static string QueryStringParameterName
        {
            get { return "dialog"; }
        }

        public static bool IsEnabled
        {
            get
            {
                // Needs an active HTTP context, because HttpContext.Current is dereferenced before
                // the null check on the request.
                HttpRequest req = HttpContext.Current.Request;
                if (req == null)
                {
                    throw new InvalidOperationException("Request is not found!");
                }
                return req.QueryString[QueryStringParameterName] != null;
            }
        }

        public override bool Enabled
        {
            // An explicitly assigned value wins; otherwise the query string is checked again on
            // every read.
            get { return mEnabled != null ? mEnabled.Value : IsEnabled; }
            set { mEnabled = value; }
        }

        [Obsolete("Please use  BXPageAsDialogHelper.ClientScriptCloseDialog...", false)]
        public static string ClientScriptCloseDialog
        {
            get { return BXPageAsDialogHelper.ClientScriptCloseDialog; }
        }

        [Obsolete("Please use  BXPageAsDialogHelper.GetClientCloseDialogDocumentStub()...", false)]
        public static string ClientCloseDialogDocumentStub
        {
            get { return BXPageAsDialogHelper.GetClientCloseDialogDocumentStub(null); }
        }

        [Obsolete("Please use  BXPageAsDialogHelper.GetClientCloseDialogDocumentStub()...", false)]
        public static string GetClientCloseDialogDocumentStub(BXDialogGoodbyeWindow goodbye)
        {
            return BXPageAsDialogHelper.GetClientCloseDialogDocumentStub(goodbye);
        }

        [Obsolete("Please use BXPageAsDialogHelper.GetClientRedirectDocumentStub()...", false)]
        public static void Redirect(string url)
        {
            // In dialog mode it writes an HTML stub with status 200 instead of issuing a redirect
            // response, then ends the response, so code after the call does not run. Outside
            // dialog mode it uses a normal Response.Redirect.
            if (IsEnabled)
            {
                string content = BXPageAsDialogHelper.GetClientRedirectDocumentStub(url, null, BXPageAsDialogClientType.jsPopup);
                HttpContext.Current.Response.StatusCode = 200;
                HttpContext.Current.Response.ContentType = "text/html";
                HttpContext.Current.Response.Write(content);
                HttpContext.Current.Response.End();
            }
            else
            {
                HttpContext.Current.Response.Redirect(url);
            }
        }

        [Obsolete("Please use BXPageAsDialogHelper.GetClientRedirectDocumentStub()...", false)]
        public static string GetClientRedirectDocumentStub(string url)
        {
            return BXPageAsDialogHelper.GetClientRedirectDocumentStub(url, null, BXPageAsDialogClientType.jsPopup);
        }

        [Obsolete("Please use BXPageAsDialogHelper.GetClientRedirectDocumentStub()...", false)]
        public static string GetClientRedirectDocumentStub(string url, BXDialogGoodbyeWindow goodbye)
        {
            return BXPageAsDialogHelper.GetClientRedirectDocumentStub(url, goodbye, BXPageAsDialogClientType.jsPopup);
        }

        [Obsolete("Please use BXPageAsDialogHelper.GetClientSuppressShowDocumentStub(BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)")]
        public static string GetClientSuppressShowDocumentStub(BXDialogGoodbyeWindow goodbye)
        {
            return BXPageAsDialogHelper.GetClientSuppressShowDocumentStub(goodbye, BXPageAsDialogClientType.jsPopup);
        }

        [Obsolete("Please use  BXPageAsDialogHelper.GetClientScriptCloseDialog()", false)]
        public void CloseDialog()
        {
            // The cast throws InvalidCastException when Page is not a BXPage; the null check
            // covers only a missing page.
            BXPage page = (BXPage)Page;
            if (page == null)
            {
                throw new InvalidOperationException("Could not find page!");
            }
            ClientScriptManager clientScript = page.ClientScript;
            if (clientScript == null)
            {
                throw new InvalidOperationException("Could not find client script manager!");
            }
            // Registered under this type with the key "CloseDialog", so repeated calls in one
            // request add the script once. The final true wraps it in script tags.
            clientScript.RegisterStartupScript(
                    GetType()
                ,   "CloseDialog"
                ,   BXPageAsDialogHelper.GetClientScriptCloseDialog(ClientType)
                ,   true
            );
        }

        /// <summary>
        /// Raises the event matching the button if anyone subscribed, then calls the base. An
        /// unknown entry throws before the base is reached.
        /// </summary>
        protected override void RaiseButtonClickEvent(BXPageAsDialogButtonEntry buttonEntry)
        {
            switch (buttonEntry)
            {
                case BXPageAsDialogButtonEntry.Save:
                {
                    if (Save != null)
                    {
                        Save(this, EventArgs.Empty);
                    }
                    break;
                }
                case BXPageAsDialogButtonEntry.Cancel:
                {
                    if (Cancel != null)
                    {
                        Cancel(this, EventArgs.Empty);
                    }
                    break;
                }
                case BXPageAsDialogButtonEntry.Yes:
                {
                    if (Yes != null)
                    {
                        Yes(this, EventArgs.Empty);
                    }
                    break;
                }
                case BXPageAsDialogButtonEntry.No:
                {
                    if (No != null)
                    {
                        No(this, EventArgs.Empty);
                    }
                    break;
                }
                case BXPageAsDialogButtonEntry.Continue:
                {
                    if (Continue != null)
                    {
                        Continue(this, EventArgs.Empty);
                    }
                    break;
                }
                default:
                {
                    throw new InvalidOperationException(String.Format("'{0}' is unknown value of '{1}' in current context!", Enum.GetName(typeof(BXPageAsDialogButtonEntry), buttonEntry), typeof(BXPageAsDialogButtonEntry).ToString()));
                }
            }
            // In every known case the base handling runs after the specific event, whether or not
            // that event had subscribers.
            base.RaiseButtonClickEvent(buttonEntry);
        }

        /// <summary>
        /// Static shortcut so callers can get a button's id without an adapter instance.
        /// </summary>
        public static string GetButtonId(BXPageAsDialogButtonEntry buttonEntry)
        {
            return BXPageAsDialogButtonSet.GetButtonId(buttonEntry);
        }

        [
            Obsolete("Please use ButtonSet.IsButtonVisible(BXPageAsDialogBehaviourButtonEntry.Save) and ButtonSet.SetButtonVisible(BXPageAsDialogBehaviourButtonEntry.Save)", false)
        ]
        public bool EnableSaveButton
        {
            // Obsolete wrapper that maps the flag onto Save button visibility in ButtonSet.
            get { return ButtonSet.IsButtonVisible(BXPageAsDialogButtonEntry.Save); }
            set { ButtonSet.SetButtonVisible(BXPageAsDialogButtonEntry.Save, value); }
        }

        [
            Obsolete("Please use ButtonSet.IsButtonVisible(BXPageAsDialogBehaviourButtonEntry.Cancel) and ButtonSet.SetButtonVisible(BXPageAsDialogBehaviourButtonEntry.Cancel)", false)
        ]
        public bool EnableCancelButton
        {
            get { return ButtonSet.IsButtonVisible(BXPageAsDialogButtonEntry.Cancel); }
            set { ButtonSet.SetButtonVisible(BXPageAsDialogButtonEntry.Cancel, value); }
        }

        /// <summary>
        /// Reports true when this class has a subscriber for the button or the base reports a
        /// handler. Unknown entries throw NotSupportedException here, while RaiseButtonClickEvent
        /// throws InvalidOperationException for them.
        /// </summary>
        protected override bool IsButtonClickHandlerDefined(BXPageAsDialogButtonEntry buttonEntry)
        {
            EventHandler eh = null;
            switch (buttonEntry)
            {
                case BXPageAsDialogButtonEntry.Save:
                {
                    eh = Save;
                    break;
                }
                case BXPageAsDialogButtonEntry.Cancel:
                {
                    eh = Cancel;
                    break;
                }
                case BXPageAsDialogButtonEntry.Yes:
                {
                    eh = Yes;
                    break;
                }
                case BXPageAsDialogButtonEntry.No:
                {
                    eh = No;
                    break;
                }
                case BXPageAsDialogButtonEntry.Continue:
                {
                    eh = Continue;
                    break;
                }
                default:
                {
                    throw new NotSupportedException(String.Format("Value '{0}' of '{1}' is unknown in current context!", Enum.GetName(typeof(BXPageAsDialogButtonEntry), buttonEntry), typeof(BXPageAsDialogButtonEntry).ToString()));
                }
            }
            return (eh != null) || base.IsButtonClickHandlerDefined(buttonEntry);
        }

        /// <summary>
        /// Only None, SaveCancel, YesNo and Continue are accepted; any other layout is reported as
        /// unsupported.
        /// </summary>
        protected override bool IsButtonSetLayoutSupported(BXPageAsDialogButtonSetLayout layout)
        {
            return
                (layout == BXPageAsDialogButtonSetLayout.None)
                || (layout == BXPageAsDialogButtonSetLayout.SaveCancel)
                || (layout == BXPageAsDialogButtonSetLayout.YesNo)
                || (layout == BXPageAsDialogButtonSetLayout.Continue)
            ;
        }
    }
}
