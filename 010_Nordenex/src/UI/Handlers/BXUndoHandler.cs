/*
 * HTTP handler that runs one stored undo operation for the signed-in user and replies with a short
 * JavaScript snippet. It needs a GET with a valid CSRF token and an id query parameter naming an
 * undo record owned by the current identity. The operation's result then chooses, in order, a
 * redirect, a page reload, a notification, the result's own client script, or an empty body. Every
 * reply goes through CompleteResponse, whose HttpResponse.End stops the request, so each call ends
 * the handler.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Net;
using System.Text;

using Nordenex.Services.Undo;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Js;
using BXUri = Nordenex.BXUri;

namespace Nordenex.UI.Handlers
{
	public class BXUndoHandler : IHttpHandler, IRequiresSessionState
	{
		public void ProcessRequest(HttpContext context)
		{
			if(context == null)
				throw new ArgumentNullException("context");
			// An unauthenticated request returns with nothing written and no error status.
			if (BXIdentity.Current == null || !BXIdentity.Current.IsAuthenticated)
				return; //Not authenticated

			HttpRequest request = context.Request;
			HttpResponse response = context.Response;

			//Check CSRF token
			if (!string.Equals(request.HttpMethod, "GET", StringComparison.Ordinal)
				|| !BXCsrfToken.CheckTokenFromRequest(request.QueryString))
			{
				// A wrong method or a bad token gets 400 with an empty HTML body.
				CompleteResponse(
					HttpStatusCode.BadRequest,
					string.Empty,
					null,
					response
				);
			}

			//Parse query
			int id = 0;
			BXUndoInfo undo = null;
			// A missing, non-numeric, zero or negative id leaves undo null.
			if (int.TryParse(request.QueryString["id"], out id) && id > 0)
				undo = BXUndoInfo.GetById(id);

			// An unknown record, another user's record, or one without an operation makes the
			// client reload the page instead of getting an error status.
			if (undo == null || undo.UserId != BXIdentity.Current.Id || undo.Operation == null)
			{
				//Error
				CompleteResponse(
					HttpStatusCode.OK,
					"text/x-json",
					new string[] { Script.DocumentRefresh(true) },
					response
				);
			}

			BXUndoOperationResult result = null;
			try
			{
				//Process undo
				result = undo.Operation.Process(new BXUndoOperationContext(HttpContext.Current));
				// The record is deleted only on success, so a failed undo can be tried again with
				// the same id.
				if (result.Successful)
				{
					undo.Delete();
					undo = null;
				}
			}
			catch (Exception ex)
			{
				// An exception from Process becomes a failed result that carries the exception
				// message.
				result = new BXUndoOperationResult(false, ex.Message);
			}

			//Complete
			if (!string.IsNullOrEmpty(result.RedirectUrl))
			{
				// A redirect takes precedence over a refresh; app-relative "~/" URLs are made
				// absolute first.
				CompleteResponse(
					HttpStatusCode.OK,
					"text/x-json",
					new string[] { Script.DocumentRedirect((VirtualPathUtility.IsAppRelative(result.RedirectUrl) ?
							VirtualPathUtility.ToAbsolute(result.RedirectUrl) : result.RedirectUrl))
					},
					response
				);
			}
			else if (result.Refresh)
			{
				CompleteResponse(
					HttpStatusCode.OK,
					"text/x-json",
					new string[] { Script.DocumentRefresh(true) },
					response
				);
			}
			else
			{
				// A message takes precedence over the client script, so at most one snippet is
				// sent.
				if (!string.IsNullOrEmpty(result.MessageText))
				{
					CompleteResponse(
						HttpStatusCode.OK,
						"text/x-json",
						new string[] { Script.Notify(result.MessageText) },
						response
					);
				}
				else if (!string.IsNullOrEmpty(result.СlientScript))
				{
					CompleteResponse(
						HttpStatusCode.OK,
						"text/x-json",
						new string[] { result.СlientScript },
						response
					);
				}
				else
				{
					CompleteResponse(
						HttpStatusCode.OK,
						"text/x-json",
						new string[] { },
						response
					);
				}
			}
		}

		/// <summary>
		/// False tells ASP.NET not to reuse this instance for another request.
		/// </summary>
		public bool IsReusable
		{
			get { return false; }
		}

		private void CompleteResponse(HttpStatusCode code, string contentType, string[] content, HttpResponse res)
		{
			if (res == null)
				return; //Without response

			if (string.IsNullOrEmpty(contentType))
				contentType = "text/html";

			// Buffering and Clear drop anything written earlier, so the body holds only these
			// snippets, in UTF-8.
			res.Buffer = true;
			res.Clear();
			res.StatusCode = (int)code;
			res.ContentType = contentType;
			res.ContentEncoding = Encoding.UTF8;
			if (content != null && content.Length > 0)
			{
				for (int i = 0; i < content.Length; i++)
				{
					if (!string.IsNullOrEmpty(content[i]))
						res.Write(content[i]);
				}
			}
			// End flushes the buffer and stops the request, so no code after a CompleteResponse
			// call runs.
			res.End();
		}

		public static class Script
		{
			public static string DocumentRefresh(bool ignoreCache)
			{
				// The zero timeout runs the reload after the current script finishes.
				return "window.setTimeout(function(){ window.location.reload(" + (ignoreCache ? "true" : "false") + "); }, 0);";
			}

			public static string DocumentRedirect(string url)
			{
				// The URL goes through BXJSUtility.Encode before it is placed inside the
				// single-quoted string.
				return "window.setTimeout(function(){ window.location.assign('" + BXJSUtility.Encode(url) + "'); }, 0);";
			}

			public static string Notify(string text)
			{
				// Does nothing when the page has not loaded the BX.admin object.
				return "setTimeout(function(){ if(typeof(BX) == 'undefined' || typeof(BX.admin) == 'undefined') return; BX.admin.panel.Notify('" + BXJSUtility.Encode(text) + "'); }, 0);";
			}
		}
	}
}
