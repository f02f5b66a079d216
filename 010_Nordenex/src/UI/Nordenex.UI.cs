/*
 * Renders its child controls inside a div and a three-by-three table whose edge cells hold empty
 * divs, so CSS on the notes classes can draw a frame around the content.
 */
namespace Nordenex.UI
{
	public class BXAdminNote : System.Web.UI.Control
	{
		/// <summary>
		/// An empty Unit omits the div's width attribute.
		/// </summary>
		private System.Web.UI.WebControls.Unit width = System.Web.UI.WebControls.Unit.Parse("100%");

		[System.ComponentModel.DefaultValue("100%")]
		public System.Web.UI.WebControls.Unit Width
		{
			get
			{
				return this.width;
			}
			
			set
			{
				this.width = value;
			}
		}
	
		protected override void Render(System.Web.UI.HtmlTextWriter writer)
		{
			writer.Write("\r\n<div class=\"notes\" id=\"");
			// The client id and the width are attribute-encoded before they go into the markup.
			System.Web.HttpUtility.HtmlAttributeEncode(this.ClientID, writer);
			
			if(!this.width.IsEmpty)
			{
				writer.Write("\" width=\"");
				System.Web.HttpUtility.HtmlAttributeEncode(this.width.ToString(), writer);
			}
			
			writer.Write("\">\r\n<table ");
			// When the div has a width, the table fills it.
			if(!this.width.IsEmpty)
			{
				writer.Write(" width=\"100%\"");
			}
			
			writer.Write(" cellspacing=\"0\" cellpadding=\"0\" border=\"0\" class=\"notes\">\r\n\t<tr class=\"top\">\r\n\t\t<td class=\"left\"><div class=\"empty\"/></td>\r\n\t\t<td><div class=\"empty\"/></td>\r\n\t\t<td class=\"right\"><div class=\"empty\"/></td>\r\n\t</tr>\r\n\t<tr>\r\n\t\t<td class=\"left\"><div class=\"empty\"/></td>\r\n\t\t<td class=\"content\">\r\n");
			
			// Child controls are rendered into the centre content cell.
			base.Render(writer);
			
			writer.Write("\t\t\r\n\t\t</td>\r\n\t\t<td class=\"right\"><div class=\"empty\"/></td>\r\n\t</tr>\r\n\t<tr class=\"bottom\">\r\n\t\t<td class=\"left\"><div class=\"empty\"/></td>\r\n\t\t<td><div class=\"empty\"/></td>\r\n\t\t<td class=\"right\"><div class=\"empty\"/></td>\r\n\t</tr>\r\n</table>\r\n</div>\r\n");
		}
	}
}
