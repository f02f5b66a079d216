/*
 * Builds small HTML documents, each holding one script block, that a page shown as a dialog
 * returns to close, redirect, reload, refresh, suppress or replace the dialog on the client. Two
 * client types are handled. For jsPopup the script calls the jsPopup object directly behind a
 * typeof check. For WindowManager9 it mostly defines Nordenex.windowManagerCallback or
 * nordenexDialogData for client code to read. An optional BXDialogGoodbyeWindow gets the client
 * type and a hide or show script, and its show script is appended; in the WindowManager9 redirect,
 * reload, refresh and switch stubs it is instead passed to BXDialogGoodbyeWindow.SetCurrent. Every
 * stub is wrapped by GetSingleScriptDocument.
 */
using System;
using System.Web.UI;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// Helper class with static members for interaction with IE dialog.
	/// </summary>
	public static class BXPageAsDialogHelper
	{
		/// <summary>
		/// Each script checks that its client object exists before calling it, so it does nothing
		/// on a page without that object. Any other client type throws NotSupportedException.
		/// </summary>
		public static string GetClientScriptCloseDialog(BXPageAsDialogClientType clientType)
		{
			if (clientType == BXPageAsDialogClientType.WindowManager9)
				return "if(typeof(window['BX']) != 'undefined') BX.WindowManager.Get().Close();";
			else if (clientType == BXPageAsDialogClientType.jsPopup)
				return "if(typeof(window['jsPopup']) != 'undefined') jsPopup.CloseDialog();";
			throw new NotSupportedException(string.Format("BXPageAsDialogClientType.{0} is not supported in current context!", clientType.ToString("G")));
		}

		/// <summary>
		/// For WindowManager9 no close call is emitted; the document only declares
		/// nordenexDialogData with close set to true, and closing the dialog is left to whatever
		/// reads that variable.
		/// </summary>
		public static string GetClientCloseDialogDocumentStub(BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType, bool deferred)
		{
			System.Text.StringBuilder script = new System.Text.StringBuilder();
			// Any other client type adds no close line and does not throw. If goodbye is also
			// null, the script is empty and the result is the bare empty document.
			if (clientType == BXPageAsDialogClientType.jsPopup)
				script.AppendLine("if(typeof(window['jsPopup'])!='undefined') jsPopup.CloseDialog();");
			else if (clientType == BXPageAsDialogClientType.WindowManager9)
				script.AppendLine("var nordenexDialogData = { 'close':true };");

			// The goodbye window takes the stub's client type before its show script is generated
			// and appended after the close line.
			if (goodbye != null)
			{
				goodbye.ClientType = clientType;
				script.AppendLine(goodbye.GenerateClientScriptForShow(false));
			}
			return GetSingleScriptDocument(script.ToString(), null, deferred);
		}

		/// <summary>
		/// Gets the client close document stub.
		/// </summary>
		/// <param name="goodbye">The goodbye window.</param>
		/// <param name="clientType">Type of the client.</param>
		/// <returns>String with .htm document.</returns>
		public static string GetClientCloseDialogDocumentStub(BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)
		{
			return GetClientCloseDialogDocumentStub(goodbye, clientType, false);
		}

		/// <summary>
		/// Gets the client redirect document stub.
		/// </summary>
		/// <param name="url">Url to which we will redirect.</param>
		/// <param name="goodbye">The goodbye window.</param>
		/// <param name="clientType">Type of client.</param>
		/// <returns></returns>
		public static string GetClientRedirectDocumentStub(string url, BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)
		{
			System.Text.StringBuilder script = new System.Text.StringBuilder();

			if (clientType == BXPageAsDialogClientType.jsPopup)
			{
				script.AppendLine("if(typeof(window['jsPopup'])!='undefined') jsPopup.CloseDialog();");
				if (goodbye != null)
				{
					// A hide script that the caller already set is kept; only when there is none
					// does the redirect become the goodbye window's OnHideClientScript.
					if (string.IsNullOrEmpty(goodbye.OnHideClientScript))
					{
						// The url is encoded with BXJSUtility.Encode before it goes inside single
						// quotes. A null or empty url instead assigns location.href to itself,
						// which reloads the current address.
						goodbye.OnHideClientScript = !string.IsNullOrEmpty(url) ? string.Format("window.location.href = '{0}';", BXJSUtility.Encode(url)) : "window.location.href = window.location.href";
					}
					goodbye.ClientType = clientType;
					script.AppendLine(goodbye.GenerateClientScriptForShow(false));
				}
				else
				{
					script.AppendLine(!string.IsNullOrEmpty(url) ? string.Format("window.location.href = '{0}';", BXJSUtility.Encode(url)) : "window.location.href = window.location.href");
				}
			}
			else if (clientType == BXPageAsDialogClientType.WindowManager9)
			{
				if (goodbye != null)
				{
					// The goodbye window is registered through SetCurrent rather than written into
					// this script.
					BXDialogGoodbyeWindow.SetCurrent(goodbye);
				}
				// Nordenex is created only when it is missing, so any members already on that
				// object are kept and only windowManagerCallback is replaced.
				script.AppendLine("if(typeof(Nordenex) == 'undefined') { var Nordenex = {}; }");
				script.AppendLine("Nordenex.windowManagerCallback = function (){");
				// With a url the callback navigates there; without one it calls reload(true).
				script.AppendLine(!string.IsNullOrEmpty(url) ? string.Format("window.location.href = '{0}';", BXJSUtility.Encode(url)) : "window.location.reload(true);");
				script.AppendLine("}");
			}
			else
			{
				throw new NotSupportedException(string.Format("BXPageAsDialogClientType.{0} is not supported in current context!", clientType.ToString("G")));
			}

			return GetSingleScriptDocument(script.ToString(), null, false);
		}

		/// <summary>
		/// Gets the client reload document stub.
		/// </summary>
		/// <param name="retriveFromWebServer">Retrive from web server.</param>
		/// <param name="goodbye">The goodbye.</param>
		/// <param name="clientType">Type of the client.</param>
		/// <returns></returns>
		public static string GetClientReloadDocumentStub(bool retriveFromWebServer, BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)
		{
			System.Text.StringBuilder script = new System.Text.StringBuilder();

			if (clientType == BXPageAsDialogClientType.jsPopup)
			{
				script.AppendLine("if(typeof(window['jsPopup'])!='undefined') jsPopup.CloseDialog();");
				if (goodbye != null)
				{
					// Unlike the redirect stub, this overwrites any existing hide script. The bool
					// prints as "True" or "False", so ToLowerInvariant makes it a JavaScript
					// literal; true yields "window.location.reload(true);".
					goodbye.OnHideClientScript = string.Format("window.location.reload({0});", retriveFromWebServer.ToString().ToLowerInvariant());
					goodbye.ClientType = clientType;
					script.AppendLine(goodbye.GenerateClientScriptForShow(false));
				}
				else
				{
					// Without a goodbye window the reload runs after a 100 ms timer. The doubled
					// braces in the format string produce literal braces.
					script.AppendLine(string.Format("window.setTimeout(function(){{ window.location.reload({0}); }}, 100);", retriveFromWebServer.ToString().ToLowerInvariant()));
				}
			}
			else if (clientType == BXPageAsDialogClientType.WindowManager9)
			{
				if (goodbye != null)
				{
					BXDialogGoodbyeWindow.SetCurrent(goodbye);
				}
				script.AppendLine("if(typeof(Nordenex) == 'undefined') { var Nordenex = {}; }");
				script.AppendLine("Nordenex.windowManagerCallback = function (){");
				// AppendFormat returns the builder, so AppendLine ends the reload line before the
				// closing brace.
				script.AppendFormat("window.location.reload({0});", retriveFromWebServer.ToString().ToLowerInvariant()).AppendLine();
				script.AppendLine("}");
			}
			else
			{
				throw new NotSupportedException(string.Format("BXPageAsDialogClientType.{0} is not supported in current context!", clientType.ToString("G")));
			}

			return GetSingleScriptDocument(script.ToString(), null, false);
		}

		public static string GetClientRefreshDocumentStub(BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)
		{
			System.Text.StringBuilder script = new System.Text.StringBuilder();

			if (clientType == BXPageAsDialogClientType.jsPopup)
			{
				script.AppendLine("if(typeof(window['jsPopup'])!='undefined') jsPopup.CloseDialog();");
				if (goodbye != null)
				{
					// Assigning href to itself reloads the current address. As in the reload stub,
					// any existing hide script is replaced.
					goodbye.OnHideClientScript = "window.location.href = window.location.href;";
					goodbye.ClientType = clientType;
					script.AppendLine(goodbye.GenerateClientScriptForShow(false));
				}
				else
				{
					script.AppendLine("window.setTimeout(function(){ window.location.href = window.location.href; }, 100);");
				}
			}
			else if (clientType == BXPageAsDialogClientType.WindowManager9)
			{
				if (goodbye != null)
				{
					BXDialogGoodbyeWindow.SetCurrent(goodbye);
				}
				script.AppendLine("if(typeof(Nordenex) == 'undefined') { var Nordenex = {}; }");
				script.AppendLine("Nordenex.windowManagerCallback = function (){");
				// WindowManager9 uses reload(true) here rather than the href assignment used for
				// jsPopup.
				script.AppendLine("window.location.reload(true);");
				script.AppendLine("}");
			}
			else
			{
				throw new NotSupportedException(string.Format("BXPageAsDialogClientType.{0} is not supported in current context!", clientType.ToString("G")));
			}

			return GetSingleScriptDocument(script.ToString(), null, false);
		}

		/// <summary>
		/// Forwards with deferred false, the form that most stubs here use.
		/// </summary>
		public static string GetClientSuppressShowDocumentStub(BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)
		{
			return GetClientSuppressShowDocumentStub(goodbye, clientType, false);
		}

		/// <summary>
		/// Gets the client suppress show document stub.
		/// </summary>
		/// <param name="goodbye">The goodbye.</param>
		/// <param name="clientType">Type of the client.</param>
		/// <returns></returns>
		public static string GetClientSuppressShowDocumentStub(BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType, bool deferred)
		{
			System.Text.StringBuilder script = new System.Text.StringBuilder();

			// For jsPopup the dialog is denied through DenyShowDialog, either as the goodbye
			// window's show script or directly.
			if (clientType == BXPageAsDialogClientType.jsPopup)
			{
				if (goodbye != null)
				{
					goodbye.OnShowClientScript = "if(typeof(window['jsPopup'])!='undefined') jsPopup.DenyShowDialog();";
					goodbye.ClientType = clientType;
					script.AppendLine(goodbye.GenerateClientScriptForShow(false));
				}
				else
				{
					script.AppendLine("if(typeof(window['jsPopup'])!='undefined') jsPopup.DenyShowDialog();");
				}
			}
			else if (clientType == BXPageAsDialogClientType.WindowManager9)
			{
				// Here the goodbye window's show script is written into the document, not passed
				// to SetCurrent, and nordenexDialogData follows it.
				if (goodbye != null)
				{
					script.AppendLine(goodbye.GenerateClientScriptForShow(false));
				}
				script.AppendLine("var nordenexDialogData = { 'close':true };");
			}
			else
			{
				throw new NotSupportedException(string.Format("BXPageAsDialogClientType.{0} is not supported in current context!", clientType.ToString("G")));
			}

			return GetSingleScriptDocument(script.ToString(), null, deferred);
		}

		/// <summary>
		/// Gets the client switch dialog document stub.
		/// </summary>
		/// <param name="url">The URL.</param>
		/// <param name="goodbye">The goodbye.</param>
		/// <param name="settings">The settings.</param>
		/// <param name="clientType">Type of the client.</param>
		/// <returns></returns>
		public static string GetClientSwitchDialogDocumentStub(string url, BXDialogGoodbyeWindow goodbye, BXDialogSettings settings, BXPageAsDialogClientType clientType)
		{
			System.Text.StringBuilder script = new System.Text.StringBuilder();

			if (clientType == BXPageAsDialogClientType.jsPopup)
			{
				// The script denies the current dialog and, 500 ms later, opens url through
				// jsPopup.ShowDialog. The text of settings.ToString() is wrapped in braces to form
				// the options argument, and null settings give "{}".
				string clientScript = string.Format("if(typeof(window['jsPopup'])!='undefined'){{ {0}; setTimeout(function(){{ jsPopup.ShowDialog('{1}', {2}); }}, 500); }}", "jsPopup.DenyShowDialog()", BXJSUtility.Encode(url), settings != null ? "{" + settings.ToString() + "}" : "{}");
				if (goodbye != null)
				{
					// With a goodbye window the switch runs as its hide script, replacing any
					// existing one.
					goodbye.OnHideClientScript = clientScript;
					goodbye.ClientType = clientType;
					script.AppendLine(goodbye.GenerateClientScriptForShow(false));
				}
				else
				{
					script.AppendLine(clientScript);
				}
			}
			else if (clientType == BXPageAsDialogClientType.WindowManager9)
			{
				if (goodbye != null)
				{
					BXDialogGoodbyeWindow.SetCurrent(goodbye);
				}

				script.AppendLine("if(typeof(Nordenex) == 'undefined') { var Nordenex = {}; }");
				script.AppendLine("Nordenex.windowManagerCallback = function (){");
				// The callback closes the current BX.WindowManager dialog if there is one and
				// shows a new BX.CDialogNet whose content_url is the encoded url. Settings, when
				// given, follow a comma inside the same object literal.
				script.AppendFormat("var dlg = BX.WindowManager.Get(); if(dlg) dlg.Close(); (new BX.CDialogNet({{ 'content_url':'{0}' {1} }})).Show();", BXJSUtility.Encode(url), settings != null ? "," + settings.ToString() : string.Empty);
				script.AppendLine("}");
			}
			else
			{
				throw new NotSupportedException(string.Format("BXPageAsDialogClientType.{0} is not supported in current context!", clientType.ToString("G")));
			}

			return GetSingleScriptDocument(script.ToString(), null, false);
		}

		/// <summary>
		/// Gets the document HTML with script inside it for proper client side processing.
		/// </summary>
		/// <param name="script">String with script.</param>
		/// <param name="language">String with language, by default will be used 'javascript'.</param>
		/// <returns>Document string.</returns>
		public static string GetSingleScriptDocument(string script, string language)
		{
			// This overload sets deferred to true, which leaves the bxrunfirst attribute off. The
			// stubs above pass false unless their caller passes deferred.
			return GetSingleScriptDocument(script, language, true);
		}

		public static string GetSingleScriptDocument(string script, string language, bool deferred)
		{
			// A null or empty script gives a document with an empty head and body and no script
			// tag.
			if (string.IsNullOrEmpty(script))
				return "<html><head></head><body></body></html>";

			System.Text.StringBuilder doc = new System.Text.StringBuilder();
			doc.AppendLine("<html><head></head><body>");
			// A null or empty language falls back to "javascript". Deferred false adds
			// bxrunfirst='true' to the script tag; true adds nothing.
			doc.AppendLine(string.Format("<script language='{0}' type='text/javascript' {1}>", !string.IsNullOrEmpty(language) ? language : "javascript", deferred ? string.Empty : "bxrunfirst ='true'"));
			doc.Append(script);
			doc.AppendLine();
			doc.AppendLine("</script>");
			doc.AppendLine("</body></html>");
			return doc.ToString();
		}

		public static BXPageAsDialogClientType GetCurrentClientType(System.Web.UI.Page page)
		{
			// Request["clientType"] is compared with "WindowManager" ignoring case. A null page, a
			// missing value or any other value yields jsPopup.
			if (page != null && string.Equals(page.Request["clientType"], "WindowManager", StringComparison.OrdinalIgnoreCase))
				return BXPageAsDialogClientType.WindowManager9;

			return BXPageAsDialogClientType.jsPopup;
		}

		#region Deprecated Code

		/// <summary>
		/// The deprecated overloads forward with jsPopup as the client type and, where an argument
		/// is missing, a null goodbye window and non-deferred output.
		/// </summary>
		[Obsolete("Please use GetClientSwitchDialogDocumentStub(string url, BXDialogGoodbyeWindow goodbye, BXDialogSettings settings, BXPageAsDialogClientType clientType)")]
		public static string GetClientSwitchDialogDocumentStub(string url, BXDialogGoodbyeWindow goodbye, BXDialogSettings settings)
		{
			return GetClientSwitchDialogDocumentStub(url, goodbye, settings, BXPageAsDialogClientType.jsPopup);
		}

		[Obsolete("Please use GetClientSuppressShowDocumentStub(BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)")]
		public static string GetClientSuppressShowDocumentStub(BXDialogGoodbyeWindow goodbye)
		{
			return GetClientSuppressShowDocumentStub(goodbye, BXPageAsDialogClientType.jsPopup);
		}

		[Obsolete("Please use GetClientRefreshDocumentStub(BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)")]
		public static string GetClientRefreshDocumentStub()
		{
			return GetClientRefreshDocumentStub(null, BXPageAsDialogClientType.jsPopup);
		}

		[Obsolete("Please use GetClientRefreshDocumentStub(BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)")]
		public static string GetClientRefreshDocumentStub(BXDialogGoodbyeWindow goodbye)
		{
			return GetClientRefreshDocumentStub(goodbye, BXPageAsDialogClientType.jsPopup);
		}

		[Obsolete("Please use GetClientReloadDocumentStub(bool retriveFromWebServer, BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)")]
		public static string GetClientReloadDocumentStub(bool retriveFromWebServer)
		{
			return GetClientReloadDocumentStub(retriveFromWebServer, null, BXPageAsDialogClientType.jsPopup);
		}

		[Obsolete("Please use GetClientReloadDocumentStub(bool retriveFromWebServer, BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)")]
		public static string GetClientReloadDocumentStub(bool retriveFromWebServer, BXDialogGoodbyeWindow goodbye)
		{
			return GetClientReloadDocumentStub(retriveFromWebServer, goodbye, BXPageAsDialogClientType.jsPopup);
		}

		[Obsolete("Please use GetClientScriptCloseDialog(BXPageAsDialogClientType clientType)", false)]
		public static string ClientScriptCloseDialog
		{
			// Unlike GetClientScriptCloseDialog, this call has no typeof guard and serves jsPopup
			// only.
			get { return "jsPopup.CloseDialog();"; }
		}

		[Obsolete("Please use GetClientCloseDialogDocumentStub(BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)", false)]
		public static string GetClientCloseDialogDocumentStub(BXDialogGoodbyeWindow goodbye)
		{
			// Unlike the two-argument overload, this one does not set goodbye.ClientType before
			// generating the show script.
			System.Text.StringBuilder script = new System.Text.StringBuilder();
			script.AppendLine("if(typeof(window['jsPopup'])!='undefined') jsPopup.CloseDialog();");
			if (goodbye != null)
			{
				script.AppendLine(goodbye.GenerateClientScriptForShow(false));
			}
			return GetSingleScriptDocument(script.ToString(), null, false);
		}

		[Obsolete("Please use GetClientRedirectDocumentStub(string url, BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)", false)]
		public static string GetClientRedirectDocumentStub(string url)
		{
			return GetClientRedirectDocumentStub(url, null, BXPageAsDialogClientType.jsPopup);
		}

		[Obsolete("Please use GetClientRedirectDocumentStub(string url, BXDialogGoodbyeWindow goodbye, BXPageAsDialogClientType clientType)", false)]
		public static string GetClientRedirectDocumentStub(string url, BXDialogGoodbyeWindow goodbye)
		{
			return GetClientRedirectDocumentStub(url, goodbye, BXPageAsDialogClientType.jsPopup);
		}

		#endregion
	}
}
