using System;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// Message window shown on the client after a dialog is closed, redirected or refreshed.
	/// A timeout of -1 keeps the window open until the user closes it.
	/// </summary>
	[Serializable]
	public class BXDialogGoodbyeWindow
	{
		/// <summary>
		/// Look of the goodbye window.
		/// </summary>
		public enum LayoutType
		{
			Success = 1,
			Error = 2
		}

		/// <summary>
		/// Session key of the window that waits for the next page (see SetCurrent).
		/// </summary>
		private const string CurrentSessionKey = "Nordenex.UI.BXDialogGoodbyeWindow.Current";

		private string message = string.Empty;
		private int timeout = -1;
		private LayoutType layout = LayoutType.Success;
		private BXPageAsDialogClientType clientType = BXPageAsDialogClientType.jsPopup;
		private string onShowClientScript = string.Empty;
		private string onHideClientScript = string.Empty;

		/// <summary>
		/// The message is written to the client as HTML; callers encode plain text before.
		/// </summary>
		public BXDialogGoodbyeWindow(string message, int timeout, LayoutType layout)
		{
			this.message = message ?? string.Empty;
			this.timeout = timeout;
			this.layout = layout;
		}

		public BXPageAsDialogClientType ClientType
		{
			get { return this.clientType; }
			set { this.clientType = value; }
		}

		/// <summary>
		/// Script run when the window appears.
		/// </summary>
		public string OnShowClientScript
		{
			get { return this.onShowClientScript; }
			set { this.onShowClientScript = value ?? string.Empty; }
		}

		/// <summary>
		/// Script run when the window is hidden (by the user or by the timeout).
		/// </summary>
		public string OnHideClientScript
		{
			get { return this.onHideClientScript; }
			set { this.onHideClientScript = value ?? string.Empty; }
		}

		/// <summary>
		/// Builds the script that shows this window with the client type set in ClientType.
		/// When addScriptTag is true the script is wrapped in a script element.
		/// </summary>
		public string GenerateClientScriptForShow(bool addScriptTag)
		{
			StringBuilder sb = new StringBuilder();
			if (addScriptTag)
				sb.AppendLine("<script type=\"text/javascript\">");

			StringBuilder parameters = new StringBuilder();
			parameters.Append("{ 'content':'").Append(BXJSUtility.Encode(this.message)).Append("'");
			parameters.Append(", 'layout':'").Append(this.layout == LayoutType.Error ? "error" : "success").Append("'");
			parameters.Append(", 'timeout':").Append(this.timeout.ToString(System.Globalization.CultureInfo.InvariantCulture));
			if (!string.IsNullOrEmpty(this.onShowClientScript))
				parameters.Append(", 'onShow':function(){ ").Append(this.onShowClientScript).Append(" }");
			if (!string.IsNullOrEmpty(this.onHideClientScript))
				parameters.Append(", 'onHide':function(){ ").Append(this.onHideClientScript).Append(" }");
			parameters.Append(" }");

			if (this.clientType == BXPageAsDialogClientType.WindowManager9)
			{
				// Without the window manager the hide script still runs, so the page goes on.
				sb.Append("if(typeof(BX) != 'undefined' && BX.WindowManager && BX.WindowManager.ShowGoodbye) BX.WindowManager.ShowGoodbye(").Append(parameters.ToString()).Append(");");
				if (!string.IsNullOrEmpty(this.onHideClientScript))
					sb.Append(" else { ").Append(this.onHideClientScript).Append(" }");
			}
			else if (this.clientType == BXPageAsDialogClientType.jsPopup)
			{
				sb.Append("if(typeof(window['jsPopup']) != 'undefined' && jsPopup.ShowGoodbye) jsPopup.ShowGoodbye(").Append(parameters.ToString()).Append(");");
				if (!string.IsNullOrEmpty(this.onShowClientScript) || !string.IsNullOrEmpty(this.onHideClientScript))
					sb.Append(" else { ").Append(this.onShowClientScript).Append(" ").Append(this.onHideClientScript).Append(" }");
			}
			else
				throw new NotSupportedException(string.Format("BXPageAsDialogClientType.{0} is not supported in current context!", this.clientType.ToString("G")));

			sb.AppendLine();
			if (addScriptTag)
				sb.AppendLine("</script>");
			return sb.ToString();
		}

		/// <summary>
		/// Keeps the window for the next page of this session (the WindowManager9 dialog shows it
		/// after the page is reloaded); null removes it.
		/// </summary>
		public static void SetCurrent(BXDialogGoodbyeWindow goodbye)
		{
			HttpContext context = HttpContext.Current;
			HttpSessionState session = context != null ? context.Session : null;
			if (session == null)
				return;

			if (goodbye != null)
				session[CurrentSessionKey] = goodbye;
			else
				session.Remove(CurrentSessionKey);
		}

		public static BXDialogGoodbyeWindow GetCurrent()
		{
			HttpContext context = HttpContext.Current;
			HttpSessionState session = context != null ? context.Session : null;
			if (session == null)
				return null;

			return session[CurrentSessionKey] as BXDialogGoodbyeWindow;
		}
	}
}
