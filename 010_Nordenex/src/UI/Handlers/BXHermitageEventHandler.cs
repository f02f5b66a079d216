/*
 * HTTP handler that answers only POST requests with a valid CSRF token and a non-empty "event"
 * form field. Any other request gets an empty 400 response. An accepted request is sent as the
 * HandleEvent module command, carrying the event name and the request itself. The string results
 * from the receivers are written one after another as the response body. Script builds small
 * JavaScript snippets that reload or redirect the page.
 */
using System;
using System.Net;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;

using Nordenex;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services.Js;

namespace Nordenex.UI.Handlers
{
	public class BXHermitageEventHandler : IHttpHandler, IRequiresSessionState
	{
		internal const string ConstantModuleCommandHandleEvent = @"Nordenex.Main.BXPublicPanel.HandleEvent";

		public static string ModuleCommandHandleEvent
		{
			get { return ConstantModuleCommandHandleEvent; }
		}

		#region IHttpHandler members

		public void ProcessRequest(HttpContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			HttpRequest request = context.Request;
			HttpResponse response = context.Response;

			// The comparison is ordinal and case-sensitive, so only the exact method name "POST"
			// passes.
			if (!string.Equals(request.HttpMethod, @"POST"))
			{
				CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);
				return;
			}

			if (!BXCsrfToken.CheckTokenFromRequest(request.Form))
			{
				CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);
				return;
			}

			string eventParameter = request.Form[@"event"];
			if (string.IsNullOrEmpty(eventParameter))
			{
				CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);
				return;
			}

			BXCommand c = new BXCommand(ConstantModuleCommandHandleEvent);
			c.Parameters[@"event"] = eventParameter;
			c.Parameters[@"request"] = request;
			c.Send();

			// Results that are not strings become null here, and CompleteResponse skips them along
			// with empty strings.
			BXCommandResult[] results = c.CommandResultDictionary.Values.ToArray();
			string[] vals = new string[results.Length];
			for (int i = 0; i < results.Length; i++)
				vals[i] = results[i].Result as string;

			CompleteResponse(HttpStatusCode.OK, @"text/x-json", vals, response);
		}

		public bool IsReusable
		{
			get { return false; }
		}
		#endregion

		/// <summary>
		/// Clears anything buffered before writing the status, the content type and the UTF-8 body.
		/// It then ends the response. Without a content type, the response is sent as text/html.
		/// </summary>
		private void CompleteResponse(HttpStatusCode code, string contentType, string[] content, HttpResponse res)
		{
			if (res == null)
				return;
			if (string.IsNullOrEmpty(contentType))
				contentType = @"text/html";

			res.Buffer = true;
			res.Clear();
			res.StatusCode = (int)code;
			res.ContentType = contentType;
			res.ContentEncoding = Encoding.UTF8;
			if (content != null && content.Length > 0)
			{
				for (int i = 0; i < content.Length; i++)
					if (!string.IsNullOrEmpty(content[i]))
						res.Write(content[i]);
			}
			res.End();
		}

		public static class Script
		{
			public static string DocumentRefresh(bool ignoreCache)
			{
				// The timeout of 0 defers the reload until the current script finishes.
				return @"window.setTimeout(function(){ window.location.reload(" + (ignoreCache ? @"true" : @"false") + @"); }, 0);";
			}

			public static string DocumentRedirect(string url)
			{
				// The URL is passed through BXJSUtility.Encode before it is placed inside the
				// single-quoted JavaScript literal.
				return @"window.setTimeout(function(){ window.location.assign('" + BXJSUtility.Encode(url) + @"'); }, 0);";
			}
		}//Script{}
	}
}
