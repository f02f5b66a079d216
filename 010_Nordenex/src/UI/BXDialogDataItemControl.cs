/*
 * Dialog section item that renders a non-null control by calling its RenderControl with the given
 * writer.
 */
using System;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Элемент секции диалога, выводящий элемент управления.</para>
	/// </summary>
	public class BXDialogDataItemControl : BXDialogDataItemBase
	{
		public BXDialogDataItemControl(Control control)
			: base(control)
		{
			// The base constructor has already stored the value, but a null control throws here
			// before the item can be used.
			if (control == null)
				throw new ArgumentNullException("control");
		}

		public Control Control
		{
			get { return (Control)this.Charge; }
		}

		public override void Render(HtmlTextWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			this.Control.RenderControl(writer);
		}
	}
}
