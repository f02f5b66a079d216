/*
 * Emits its child content inline or through ScriptManager registration, depending on whether the
 * page is in an async postback. In an async postback AsyncMode applies, otherwise SyncMode. The
 * ScriptBlock mode is rendered to a string and registered as a client script block during
 * OnPreRender, which sets the rendered flag so Render then writes nothing. The Startup mode is
 * registered as a startup script during Render, and Inline writes directly to the output.
 * Registrations are keyed by UniqueID.
 */
namespace Nordenex.UI
{
	#region Using Directives

	using System;
	using System.ComponentModel;
	using System.Web;
	using System.Web.UI;
	#endregion

	/// <summary>
	/// A control that will render script on async post back
	/// </summary>
	public class InlineScript : Control
	{
		[DefaultValue(BXInlineScriptAsyncMode.Startup)]
		public BXInlineScriptAsyncMode AsyncMode
		{
			get { return asyncMode; }
			set { asyncMode = value; }
		}
		private BXInlineScriptAsyncMode asyncMode;

		[DefaultValue(BXInlineScriptSyncMode.Inline)]
		public BXInlineScriptSyncMode SyncMode
		{
			get { return syncMode; }
			set { syncMode = value; }
		}
		private BXInlineScriptSyncMode syncMode;

		protected override void Render(HtmlTextWriter writer)
		{
			// Set by OnPreRender when the content was already registered as a script block, which
			// prevents it from being emitted twice.
			if (rendered)
				return;
			if (DesignMode)
				return;

			ScriptManager manager = ScriptManager.GetCurrent(Page);
			if (manager != null && manager.IsInAsyncPostBack)
			{
				// Only Startup is handled here; ScriptBlock was handled in OnPreRender, and any
				// other async mode emits nothing.
				if (asyncMode != BXInlineScriptAsyncMode.Startup)
					return;

				System.IO.StringWriter tmpWriter = new System.IO.StringWriter();
				using (HtmlTextWriter htmlWriterr = new HtmlTextWriter(tmpWriter))
					base.Render(htmlWriterr);

				// The final false registers the captured text as is, without adding script tags
				// around it.
				ScriptManager.RegisterStartupScript(this, typeof(InlineScript), UniqueID, tmpWriter.ToString(), false);
			}
			else
			{
				// Not AsyncPostBack
				if (syncMode == BXInlineScriptSyncMode.Startup)
				{
					System.IO.StringWriter tmpWriter = new System.IO.StringWriter();
					using (HtmlTextWriter htmlWriterr = new HtmlTextWriter(tmpWriter))
						base.Render(htmlWriterr);

					ScriptManager.RegisterStartupScript(this, typeof(InlineScript), UniqueID, tmpWriter.ToString(), false);
				}
				else if (syncMode == BXInlineScriptSyncMode.Inline)
					base.Render(writer);
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);


			if (DesignMode)
				return;

			ScriptManager manager = ScriptManager.GetCurrent(Page);
			if (manager != null && manager.IsInAsyncPostBack)
			{
				if (asyncMode != BXInlineScriptAsyncMode.ScriptBlock)
					return;

				System.IO.StringWriter tmpWriter = new System.IO.StringWriter();
				using (HtmlTextWriter htmlWriterr = new HtmlTextWriter(tmpWriter))
					base.Render(htmlWriterr);

				ScriptManager.RegisterClientScriptBlock(this, typeof(InlineScript), UniqueID, tmpWriter.ToString(), false);
				rendered = true;
			}
			else
			{
				if (syncMode != BXInlineScriptSyncMode.ScriptBlock)
					return;

				System.IO.StringWriter tmpWriter = new System.IO.StringWriter();
				using (HtmlTextWriter htmlWriterr = new HtmlTextWriter(tmpWriter))
					base.Render(htmlWriterr);

				ScriptManager.RegisterClientScriptBlock(this, typeof(InlineScript), UniqueID, tmpWriter.ToString(), false);
				rendered = true;
			}
		}

		/// <summary>
		/// Признак того, что скрипт уже был отрендерен
		/// </summary>
		private bool rendered;
	}
}
