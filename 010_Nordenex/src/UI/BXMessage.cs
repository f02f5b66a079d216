/*
 * Renders a message box as fixed nested table markup built from the Title, IconClass, Content and
 * CssClass properties, with view state switched off for the control.
 */
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	/// <summary>
	/// Provides unified access to message control.
	/// </summary>
	[DefaultProperty("Title")]
	[ToolboxData("<{0}:BXMessage runat=server></{0}:BXMessage>")]
	public class BXMessage : WebControl
	{
		private string _title;
		private string _content;
		private string _icon;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string IconClass
		{
			get { return _icon; }
			set { _icon = value; }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string Content
		{
			get { return _content; }
			set { _content = value; }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string Title
		{
			get { return _title; } 
			set { _title = value;}
		}

		public override bool EnableViewState
		{
			get
			{
				// Both accessors force the base flag to false, so an assigned value has no effect.
				base.EnableViewState = false;

				return false;
			}
			set
			{
				base.EnableViewState = false;
				
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			string str = "<div class=\"message\">";
			// CssClass and IconClass are appended to fixed prefixes: CssClass "error" and
			// IconClass "warn" give the classes "message message-error" and "icon-warn".
			str += ("<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" class=\"message message-" + CssClass + "\">");
			str += ("<tbody><tr>");
			str += ("<td>");
			str += ("<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" class=\"content\">");
			str += ( "<tbody><tr>");
			str += ("<td valign=\"top\"><div class=\"icon-" + IconClass + "\"/></td>");
			str += ("<td>");
			// Title and Content are written as they are, with no encoding, so Content can carry
			// HTML markup.
			str += ("<span class=\"message-title\">" + Title + "</span><br/>");
			str += ("<div style=\"height: 5px;\" class=\"empty\" ></div>");
			str += (Content);
			str += ("</td></tr></tbody></table></td></tr></tbody></table></div>");

			writer.Write(str);
		}
	}
}
