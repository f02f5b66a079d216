/*
 * Runs an authorization check on each request during AuthorizeRequest, unless the request is
 * marked to skip authorization. A few admin login and password-recovery pages, and any
 * CaptchaImage.aspx, pass at once. Other paths need the read rights that match their file type,
 * and paths under ~/nordenex/admin/ also need the AccessAdminSystem operation. A denied request
 * gets status 401 and is completed early. The module keeps no state between requests; Init only
 * attaches the handlers to the application.
 */
using System;
using System.Web;
using System.Web.Compilation;
using System.Web.Configuration;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.Security;
using Nordenex.IO;

namespace Nordenex.Security
{
	/// <summary>
	/// HTTP module that checks per-file read rights for each request and additionally requires
	/// AccessAdminSystem for pages under ~/nordenex/admin/.
	/// </summary>
	public class BXAuthorizationModule : IHttpModule
	{
		#region IHttpModule Members

		public void Dispose()
		{
			// Nothing to do here
		}

		public void Init(HttpApplication context)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			// AuthorizeRequest fires after authentication has set context.User, which both the
			// rights lookup and the admin check read.
			context.AuthorizeRequest += new EventHandler(OnEnter);
			context.EndRequest += new EventHandler(OnLeave);
		}

		void OnEnter(object source, EventArgs eventArgs)
		{
			HttpApplication application = (HttpApplication)source;
			HttpContext context = application.Context;

			// Check is authorization required
			if (context.SkipAuthorization)
				return;

			// Check is authorization required for page
			string relativePath = context.Request.AppRelativeCurrentExecutionFilePath;
			bool isAuthorized = false;
			// These pages stay reachable without any rights so an unauthenticated user can log in,
			// recover a password or load a captcha. The captcha page is matched by suffix, so it
			// passes in any folder.
			if (relativePath.Equals("~/nordenex/admin/Login.aspx", StringComparison.InvariantCultureIgnoreCase)
				|| relativePath.Equals("~/nordenex/admin/PasswordRecovery.aspx", StringComparison.InvariantCultureIgnoreCase)
				|| relativePath.Equals("~/nordenex/admin/PasswordRecoveryAlt.aspx", StringComparison.InvariantCultureIgnoreCase)
				|| relativePath.Equals("~/nordenex/admin/PasswordRecoveryAlt1.aspx", StringComparison.InvariantCultureIgnoreCase)
				|| relativePath.EndsWith("/CaptchaImage.aspx", StringComparison.InvariantCultureIgnoreCase)
				)
				isAuthorized = true;

			if (!isAuthorized)
			{
				try
				{
					BXFileType fileType = BXFileInfo.GetFileType(relativePath);
					// Rights depend on the file type. A type with the Executable flag, or an
					// Unknown type, needs ReadExecutable. A type without the Executable bit needs
					// ReadNonExecutable. A type that meets both conditions needs both rights. For
					// example, a type with only the Executable bit set is checked for
					// ReadExecutable alone.
					bool requireX = (fileType & BXFileType.Executable) == BXFileType.Executable
						|| fileType == BXFileType.Unknown;
					bool requireR = (fileType & BXFileType.Executable) == 0;

					isAuthorized =
						(!requireX || BXFileAuthorizationManager.IsUserCanOperateFile(relativePath, context.User, context.Request.RequestType, "ReadExecutable"))
						&& (!requireR || BXFileAuthorizationManager.IsUserCanOperateFile(relativePath, context.User, context.Request.RequestType, "ReadNonExecutable"))
						;
				}
				catch (Exception ex)
				{
					// Any failure while resolving the type or the rights becomes a 404 rather than
					// a 401, with the original exception kept as the inner exception.
					throw new HttpException(404, "Unable to check permissions", ex);
				}

				if (!isAuthorized)
				{
					context.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
					application.CompleteRequest();
				}

				// Проверка прав доступа к Hermitage
				if (relativePath.StartsWith("~/nordenex/admin/", StringComparison.InvariantCultureIgnoreCase))
				{
					// The admin check follows the read check. An admin path that passed the read
					// check still ends with 401 unless the user is a BXPrincipal that may perform
					// AccessAdminSystem.
					BXPrincipal current = context.User as BXPrincipal;
					if (current == null || !current.IsCanOperate("AccessAdminSystem"))
					{
						context.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
						application.CompleteRequest();
					}
				}
			}
		}

		static string GetCookieKey(Uri pageUrl)
		{
			return "BX_PSC_" + pageUrl.GetHashCode().ToString().Replace("-", "_");
		}

		void OnLeave(object source, EventArgs eventArgs)
		{
			HttpApplication application = (HttpApplication)source;
			HttpContext context = application.Context;
			int statusCode = context.Response.StatusCode;
		}

		#endregion
	}
}
