/*
 * Renders a div that starts hidden and absolutely placed, holding a title bar with a close link
 * and a content div around the child controls. At prerender a startup script defines a global
 * object named by JavaScriptObject. Its Show sets the div's display to block, and its Close hides
 * the div and then runs the close script. The close link calls that same object, so markup and
 * script both depend on ClientID.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// Popup window in the page: its child controls are rendered in a hidden, absolutely placed
	/// container that the client object (JavaScriptObject) shows and closes.
	/// </summary>
	public class BXPopupDialog : WebControl, INamingContainer
	{
		private string title = string.Empty;
		/// <summary>
		/// Inserted as raw script into the body of Close; when empty, Close only hides the div.
		/// </summary>
		private string onCloseClientScript = string.Empty;

		public BXPopupDialog()
			: base(HtmlTextWriterTag.Div)
		{
		}

		/// <summary>
		/// Name of the client object with Show() and Close().
		/// </summary>
		public string JavaScriptObject
		{
			get { return "BXPopupDialog_" + this.ClientID; }
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			// The key is the ClientID, so each dialog instance registers its own object. The
			// ScriptManager overload also emits the script on partial postbacks.
			ScriptManager.RegisterStartupScript(this, GetType(), this.ClientID, string.Format(
				"window.{0} = {{ 'id':'{1}',"
				+ " 'Show':function(){{ var el = document.getElementById(this.id); if(el) el.style.display = 'block'; }},"
				+ " 'Close':function(){{ var el = document.getElementById(this.id); if(el) el.style.display = 'none'; {2} }} }};",
				this.JavaScriptObject, BXJSUtility.Encode(this.ClientID), this.onCloseClientScript), true);
		}

		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{
			base.AddAttributesToRender(writer);
			writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
		}

		protected override void RenderContents(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-popup-dialog-title");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			// The title is HTML-encoded; the close anchor is written inside the same title div,
			// right after it.
			writer.Write(HttpUtility.HtmlEncode(this.title));
			writer.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:void(0)");
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-popup-dialog-close");
			writer.AddAttribute(HtmlTextWriterAttribute.Onclick, string.Format("window.{0}.Close(); return false;", this.JavaScriptObject));
			writer.RenderBeginTag(HtmlTextWriterTag.A);
			writer.RenderEndTag();
			writer.RenderEndTag();

			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-popup-dialog-content");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			// Child controls are rendered here, inside the content div.
			base.RenderContents(writer);
			writer.RenderEndTag();
		}
	}
}
