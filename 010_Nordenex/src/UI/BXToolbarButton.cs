/*
 * Link button that redirects the response to NavigationUrl when clicked, and does nothing of its
 * own when no URL is set.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;

using Nordenex;

namespace Nordenex.UI
{
	public class BXToolbarButton : LinkButton
	{
		private string navigationUrl;

		public BXToolbarButton()
			: base()
		{
			this.Click += new EventHandler(this.OnClick);
		}

		public string NavigationUrl
		{
			get { return this.navigationUrl; }
			set { this.navigationUrl = value; }
		}

		private void OnClick(object sender, EventArgs e)
		{
			if (!string.IsNullOrEmpty(this.navigationUrl))
				HttpContext.Current.Response.Redirect(this.navigationUrl);
		}
	}
}
