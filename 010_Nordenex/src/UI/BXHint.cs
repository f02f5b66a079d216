using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// Used to display tooltips hints to charged controls
	/// </summary>
	public class BXHint : Control
	{
		private Control mCharge = null;
		private string mContent = null;

		/// <summary>
		/// Объект хинта
		/// </summary>
		public Control Charge
		{
			get { return mCharge; }
			set { mCharge = value; }
		}

		/// <summary>
		/// Текст хинта
		/// </summary>
		public string Content
		{
			get { return mContent; }
			set { mContent = value; }
		}

		protected override void OnPreRender(EventArgs e)
		{
			// Without a target control or text nothing is registered. Since Render writes nothing,
			// the control then produces no output.
			if (mCharge == null || string.IsNullOrEmpty(mContent))
				return;
			
			// The hint is a startup script keyed by type and ClientID, so each instance registers
			// once. It assigns a page-global variable named after ClientID. The doubled braces
			// emit a literal {width:false}.
			ClientScriptManager cs = Page != null ? Page.ClientScript : null;
			if (cs == null)
				throw new InvalidOperationException("Could not find ClientScriptManager!");

			// Чтобы не конфликтовать с JS функциями имен контролов, содержать которые могут некоторые символы,
			// будет использоваться ClientID.
			cs.RegisterStartupScript(this.GetType(), ClientID, string.Format("{0} = new BXHint(\"{1}\", document.getElementById(\"{2}\"), {{width:false}});\r\n", ClientID, BXJSUtility.Encode(mContent), mCharge.ClientID), true);

		}

		/// <summary>
		/// The hint exists only as script, so no markup is rendered.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			// Do nothing
		}
	}
}
