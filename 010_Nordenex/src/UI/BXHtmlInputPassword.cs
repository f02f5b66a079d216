/*
 * A server-side password input built on HtmlInputText with type password. It adds a Width kept in
 * view state and an option to remove the stored value before rendering.
 */
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Nordenex.UI
{
    [DefaultEvent("ServerChange"), ValidationProperty("Value"), SupportsEventValidation]
    public class BXHtmlInputPassword : HtmlInputText, ITextControl
    {
        private bool storePassword = true;

        public BXHtmlInputPassword()
            : base("password")
        {
            // Seeds Width with Unit.Empty so the getter's unboxing cast always has a value to
            // read.
            ViewState["Width"] = Unit.Empty;
        }

        [DefaultValue(true)]
        public bool StorePassword
        {
            get { return this.storePassword; }
            set { this.storePassword = value; }
        }

        [DefaultValue("")]
        public Unit Width
        {
            get { return (Unit)ViewState["Width"]; }
            set { ViewState["Width"] = value; }
        }

        protected override void RenderAttributes(HtmlTextWriter writer)
        {
            // When StorePassword is false, the value is dropped from view state before the base
            // renders attributes, so the typed password is not written back into the page.
            if (!this.StorePassword)
            {
                ViewState.Remove("value");
            }

            if (this.Width != Unit.Empty)
            {
                this.Style.Add(System.Web.UI.HtmlTextWriterStyle.Width, this.Width.ToString());
            }

            base.RenderAttributes(writer);
        }

        #region ITextControl Members

        string ITextControl.Text
        {
            get { return base.Value; }
            set { base.Value = value; }
        }

        #endregion
    }
}
