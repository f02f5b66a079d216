using System;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Puts a ScriptManager on the page on demand: while Enabled and the page has none, it creates
	/// one as its child. There is one proxy per page (see GetCurrent).
	/// </summary>
	public class BXScriptManagerProxy : Control
	{
		private bool enabled;
		private ScriptManager scriptManager;

		public BXScriptManagerProxy(bool enabled)
		{
			this.enabled = enabled;
		}

		public bool Enabled
		{
			get { return this.enabled; }
			set
			{
				this.enabled = value;
				if (value && this.Page != null)
					this.EnsureScriptManager();
			}
		}

		public static BXScriptManagerProxy GetCurrent(Page page)
		{
			if (page == null)
				throw new ArgumentNullException("page");

			return page.Items[typeof(BXScriptManagerProxy)] as BXScriptManagerProxy;
		}

		protected override void OnInit(EventArgs e)
		{
			if (this.Page.Items[typeof(BXScriptManagerProxy)] != null)
				throw new InvalidOperationException("Only one BXScriptManagerProxy is allowed on the page!");
			this.Page.Items[typeof(BXScriptManagerProxy)] = this;

			base.OnInit(e);

			if (this.enabled)
				this.EnsureScriptManager();
		}

		private void EnsureScriptManager()
		{
			if (this.scriptManager != null || ScriptManager.GetCurrent(this.Page) != null)
				return;

			this.scriptManager = new ScriptManager();
			this.scriptManager.ID = "ScriptManager";
			this.Controls.Add(this.scriptManager);
		}
	}
}
