/*
 * Replaces the server's response to requests for missing pages with a site's 404.aspx page.
 * EnsureEventHandlers attaches request-pipeline handlers once per HttpApplication instance,
 * through a processor for either the integrated or the classic pipeline that is chosen once per
 * process. Each handler returns at once unless the Handle404 option is on and the per-request
 * Is404Fired flag is still clear. The first Fire404 call sets that flag, so later events of the
 * same request do nothing. Validate404Condition and Get404Aspx pick the page, preferring the
 * current site's own 404.aspx over the common one, and GetOriginatingUrl lets that page recover
 * the URL that was missing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;

using Nordenex.Configuration;
using Nordenex.IO;

namespace Nordenex.Services
{
	/// <summary>
	/// Handles requests for missing pages
	/// </summary>
	public static class BXError404Manager
	{
		/// <summary>
		/// Query string key that carries the missing path to the 404 page. Classic redirects and
		/// GetOriginatingUrl use this constant, while the integrated transfer writes the same name
		/// as a literal.
		/// </summary>
		private const string ErrorPageKey = "aspxerrorpath";

		/// <summary>
		/// Object instances used as HttpContext.Items keys, here and for IsHandlerExecutingKey
		/// below, so they cannot collide with any string key set elsewhere.
		/// </summary>
		private static readonly object Is404FiredKey = new object();

		private static readonly object IsHandlerExecutingKey = new object();

		private static readonly object Sync = new object();

		/// <summary>
		/// Matches ".axd" followed by the end of the path, '?', '/' or '\', ignoring case. For
		/// example, "/WebResource.axd?d=1" matches and "/file.axdx" does not.
		/// </summary>
		private static readonly Regex AxdTest = new Regex(@"\.axd(?:$|\?|/|\\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// Marks each HttpApplication whose handlers are attached. Weak keys let an application
		/// instance be collected without this table holding it, and the stored value is only a
		/// non-null marker.
		/// </summary>
		private static readonly ConditionalWeakTable<HttpApplication, object> attachedApplications = new ConditionalWeakTable<HttpApplication, object>();

		/// <summary>
		/// Gets or sets a value indicating whether the 404 request event is fired.
		/// </summary>
		/// <value><c>true</c> if the 404 request event is fired; otherwise, <c>false</c>.</value>
		private static bool Is404Fired
		{
			// A request with no entry counts as not fired. The property reads HttpContext.Current,
			// so it only works while a request is being served.
			get { return (bool)(HttpContext.Current.Items.Contains(Is404FiredKey) ? HttpContext.Current.Items[Is404FiredKey] : false); }
			set { HttpContext.Current.Items[Is404FiredKey] = value; }
		}

		/// <summary>
		/// Sets the 404 status of the specified response.
		/// </summary>
		/// <param name="response">The response.</param>
		/// <exception cref="ArgumentNullException">Thrown when the response is <see langword="null"/></exception>
		public static void Set404Status(HttpResponse response)
		{
			if (response == null)
				throw new ArgumentNullException("response");

			// The setter is chosen on the first call and then reused. TrySkipIisCustomErrors is
			// set only when HttpResponse exposes that property; it is looked up by reflection, and
			// any reflection failure falls back to plain Set404.
			if (statusSetter == null)
			{
				try
				{
					if (typeof(HttpResponse).GetProperty("TrySkipIisCustomErrors") != null)
						statusSetter = Set404SkipErrors;
				}
				catch
				{ }
				statusSetter = statusSetter ?? Set404;
			}

			statusSetter(response);
		}

		/// <summary>
		/// Gets the requested URL that caused the 404.
		/// </summary>
		/// <returns></returns>
		public static Uri GetOriginatingUrl()
		{
			var context = HttpContext.Current;

			if (context == null)
				throw new InvalidOperationException("Context is not available");

			if (context.Request != null)
			{
				// A request redirected by the classic processor or transferred by the integrated
				// one carries the missing path under this key. The path is resolved relative to
				// the current URL.
				var path = context.Request.QueryString[ErrorPageKey];

				if (path != null)
					return new Uri(BXSefUrlManager.CurrentUrl, path);
			}

			// Otherwise takes the second entry of the URL stack, or the only entry if there is
			// just one. With [a, b, c] the loop stops at b; with [a], url stays a. An empty stack
			// leaves url null and leads to the exception below.
			int i = 0;
			Uri url = null;
			foreach (Uri item in BXSefUrlManager.UrlStack)
			{
				url = item;
				if (i == 1) break;
				i++;
			}

			if (url != null)
				return url;

			throw new Exception("Unable to get originating page");
		}

		internal static void EnsureEventHandlers(HttpApplication context)
		{
			// Double-checked so the lock is taken only until handlers are attached once for each
			// application instance.
			object attached;
			if (attachedApplications.TryGetValue(context, out attached))
				return;

			lock (Sync)
			{
				if (attachedApplications.TryGetValue(context, out attached))
					return;

				// A failure is swallowed, which leaves the instance unmarked, so the next call
				// tries again.
				try
				{
					AttachEventHandlersNoSync(context);
				}
				catch
				{

				}
			}
		}

		internal static void AttachEventHandlersNoSync(HttpApplication context)
		{
			GetProcessor(context).AttachHandlers(context);
			// Marks the instance only after AttachHandlers returns, so a failed attach is retried
			// on the next call. The lambda runs only when no entry exists yet.
			attachedApplications.GetValue(context, app => Sync);
		}

		private abstract class Error404Processor
		{
			public abstract void AttachHandlers(HttpApplication context);
		}

		private delegate void Error404StatusSetter(HttpResponse response);

		/// <summary>
		/// Both values are cached per process on first use, so the pipeline mode is decided from
		/// the first application that attaches.
		/// </summary>
		private static Error404Processor processor;
		private static Error404StatusSetter statusSetter;

		private static void Set404SkipErrors(HttpResponse response)
		{
			response.StatusCode = 404;
			response.TrySkipIisCustomErrors = true;
		}

		private static void Set404(HttpResponse response)
		{
			response.StatusCode = 404;
		}

		/// <summary>
		/// First reads HttpRuntime.UsingIntegratedPipeline by reflection. If that fails, it probes
		/// HttpServerUtility.TransferRequest(string, bool): a missing method means classic mode,
		/// and so does a PlatformNotSupportedException wrapped in the TargetInvocationException
		/// from calling it with a null path. Any other outcome, including other exceptions, counts
		/// as integrated mode.
		/// </summary>
		private static bool IsIntegratedMode(HttpApplication context)
		{
			PropertyInfo integratedProperty;

			try
			{
				integratedProperty = typeof(HttpRuntime).GetProperty("UsingIntegratedPipeline");
				return (bool)integratedProperty.GetValue(null, null);
			}
			catch
			{ }

			MethodInfo transferRequest;

			try
			{
				transferRequest = typeof(HttpServerUtility).GetMethod("TransferRequest", new Type[] { typeof(string), typeof(bool) });
				if (transferRequest == null)
					return false;
			}
			catch
			{
				return false;
			}

			try
			{
				transferRequest.Invoke(context.Server, new object[] { null, false });
			}
			catch (TargetInvocationException ex)
			{
				if (ex.InnerException is PlatformNotSupportedException)
					return false;
			}
			catch
			{
				return true;
			}

			return true;
		}

		private static Error404Processor GetProcessor(HttpApplication context)
		{
			if (processor == null)
			{
				if (IsIntegratedMode(context))
				{
					processor = new IntegratedModeProcessor();
				}
				else
				{
					processor = new ClassicModeProcessor();
				}
			}
			return processor;
		}

		/// <summary>
		/// Serves the 404 page in the classic pipeline. Depending on whether a handler is already
		/// running and whether a session exists, it swaps the request's handler, executes the page
		/// in place, or redirects to it.
		/// </summary>
		private sealed class ClassicModeProcessor : Error404Processor
		{
			/// <summary>
			/// Per-request flag that is true between PreRequestHandlerExecute and
			/// PostRequestHandlerExecute. Fire404 reads it to tell whether the handler can still be
			/// replaced.
			/// </summary>
			private static bool IsHandlerExecuting
			{
				get { return (bool)(HttpContext.Current.Items.Contains(IsHandlerExecutingKey) ? HttpContext.Current.Items[IsHandlerExecutingKey] : false); }
				set { HttpContext.Current.Items[IsHandlerExecutingKey] = value; }
			}

			private static void HandlePostMapRequestHandler(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404)
					return;

				if (Is404Fired)
					return;

				var context = ((HttpApplication)source).Context;

				// A request with no handler, or only the default handler, whose app-relative path
				// has no file on disk is treated as missing. Fire404 runs even when
				// Validate404Condition rejects the request: it sets Is404Fired with a null path,
				// so no later event of this request tries again.
				if (context.CurrentHandler == null || context.CurrentHandler is System.Web.DefaultHttpHandler)
				{
					if (!File.Exists(context.Server.MapPath(context.Request.AppRelativeCurrentExecutionFilePath)))
					{
						string path;
						string remappedPath;
						bool allowRedirect;

						Validate404Condition(context, out path, out remappedPath, out allowRedirect);
						Fire404(context, path, remappedPath, allowRedirect, false);
					}
				}
			}

			private static void HandleError(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404)
					return;

				if (Is404Fired)
					return;

				var context = ((HttpApplication)source).Context;
				var ex = context.Server.GetLastError();

				if (ex == null)
					return;

				// For .axd paths any unhandled error leads to the 404 page, and
				// Validate404Condition is skipped, so its ~/nordenex/ and self-request checks do
				// not apply. Other paths need an HttpException with code 404.
				if (AxdTest.IsMatch(context.Request.Path))
				{
					byte[] sleepDuration = new byte[1];
					var prng = new System.Security.Cryptography.RNGCryptoServiceProvider();
					prng.GetBytes(sleepDuration);
					var disposableRng = prng as IDisposable;
					if (disposableRng != null)
						disposableRng.Dispose();

					// Waits a random 0 to 255 milliseconds, taken from one cryptographic random
					// byte, before answering the failing .axd request.
					Thread.Sleep((int)sleepDuration[0]);
					string path;
					string remappedPath;
					bool allowRedirect;
					if(Get404Aspx(context, out path, out remappedPath, out allowRedirect))
						Fire404(context, path, remappedPath, allowRedirect, true);
				}
				else
				{
					var httpException = ex as HttpException;
					if (httpException != null && httpException.GetHttpCode() == 404)
					{
						string path;
						string remappedPath;
						bool allowRedirect;

						if (Validate404Condition(context, out path, out remappedPath, out allowRedirect))
							Fire404(context, path, remappedPath, allowRedirect, true);
					}
				}
			}

			private static void HandlePreRequestHandlerExecute(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404)
					return;

				if (Is404Fired)
					return;

				IsHandlerExecuting = true;
			}

			private static void HandlePostRequestHandlerExecute(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404)
					return;

				if (Is404Fired)
					return;

				IsHandlerExecuting = false;
			}

			private static void Fire404(HttpContext context, string path, string remappedPath, bool allowRedirect, bool clearError)
			{
				// The flag is set first, so a null path still stops any further 404 handling for
				// this request.
				Is404Fired = true;

				if (path == null)
					return;

				// Before the handler runs, replacing context.Handler is enough. After that, the
				// page is executed in place when a session exists. Without a session, the browser
				// is redirected only if allowRedirect is true, and otherwise nothing more happens.
				if (IsHandlerExecuting)
				{
					if (context.Session == null)
					{
						if (allowRedirect)
						{
							if (clearError)
								context.Server.ClearError();

							// For path "~/404.aspx" in an application at "/" and a request for
							// "/a/b.aspx", the target is "/404.aspx?aspxerrorpath=%2fa%2fb.aspx".
							context.Response.Redirect(VirtualPathUtility.ToAbsolute(path) + "?" + ErrorPageKey + "=" + HttpUtility.UrlEncode(context.Request.Path));
						}
					}
					else
					{
						if (clearError)
							context.Server.ClearError();

						context.Server.Execute(new Error404Handler(remappedPath), null, true);
					}
				}
				else
				{
					if (clearError)
						context.Server.ClearError();

					context.Handler = new Error404Handler(remappedPath);
				}
			}

			public override void AttachHandlers(HttpApplication context)
			{
				context.PostMapRequestHandler += HandlePostMapRequestHandler;
				context.Error += HandleError;
				context.PreRequestHandlerExecute += HandlePreRequestHandlerExecute;
				context.PostRequestHandlerExecute += HandlePostRequestHandlerExecute;
			}

			/// <summary>
			/// Page wrapper that requires session state, so the session is loaded for it. When
			/// processed, it compiles the real page at path, rewrites the request path to that page
			/// and executes it.
			/// </summary>
			private class Error404Handler : Page, System.Web.SessionState.IRequiresSessionState
			{
				private string path;

				public Error404Handler(string path)
				{
					this.path = path;
					this.AppRelativeVirtualPath = path;
				}

				public override void ProcessRequest(HttpContext context)
				{
					context.Handler = (Page)BuildManager.CreateInstanceFromVirtualPath(path, typeof(Page));
					context.RewritePath(path, true);
					context.Server.Execute(context.Handler, null, true);
				}
			}
		}

		private sealed class LegacyProcessor : Error404Processor
		{
			private static void HandleBeginRequest(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404)
					return;
				
				if (Is404Fired)
					return;

				var context = ((HttpApplication)source).Context;

				if (BXSecureIO.FileExists(context.Request.CurrentExecutionFilePath) || BXSecureIO.FileExists(BXPath.Combine(context.Request.CurrentExecutionFilePath, "Default.aspx")))
					return;

				if (!context.Request.Url.AbsolutePath.EndsWith("/"))
				{
					string ext = BXPath.GetExtension(context.Request.CurrentExecutionFilePath);
					if (ext != null && !string.Equals(ext, "", StringComparison.InvariantCultureIgnoreCase)
						&& (!string.Equals(ext, "aspx", StringComparison.InvariantCultureIgnoreCase) || context.Request.Url.AbsolutePath.ToLowerInvariant().EndsWith("captchaimage.aspx")))
						return;
				}

				string pageVirtualPath = "~/404.aspx";

				string localizedPageVirtualPath = BXSite.Current.DirectoryVirtualPath + "404.aspx";
				if (BXSecureIO.FileExists(localizedPageVirtualPath))
					pageVirtualPath = localizedPageVirtualPath;

				string pagePath = BXPath.MapPath(pageVirtualPath);
				if (!File.Exists(pagePath))
					return;

				Is404Fired = true;
				context.RewritePath(pageVirtualPath, string.Empty, string.IsNullOrEmpty(context.Request.Url.Query) ? string.Empty : context.Request.Url.Query.Substring(1), false);
			}

			public override void AttachHandlers(HttpApplication context)
			{
				context.PostAuthenticateRequest += HandleBeginRequest;
			}
		}

		/// <summary>
		/// Serves the 404 page in the integrated pipeline by transferring the request with
		/// TransferRequest, which keeps the original URL in aspxerrorpath.
		/// </summary>
		private sealed class IntegratedModeProcessor : Error404Processor
		{
			private static void HandlePostMapRequestHandler(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404)
					return;
				
				if (Is404Fired)
					return;

				var context = ((HttpApplication)source).Context;
				var handlerType = context.CurrentHandler != null ? context.CurrentHandler.GetType() : null;

				bool errorHandling;
				if (handlerType == null)
					errorHandling = true;
				else
				{
					// Handler types are compared by full name, and a request mapped to
					// TransferRequestHandler also counts as unhandled.
					errorHandling = handlerType.FullName == "System.Web.DefaultHttpHandler" || handlerType.FullName == "System.Web.Handlers.TransferRequestHandler";
				}

				if (errorHandling)
				{
					if (!File.Exists(context.Server.MapPath(context.Request.AppRelativeCurrentExecutionFilePath)))
					{
						string path;
						string remappedPath;
						bool allowRedirect;

						Validate404Condition(context, out path, out remappedPath, out allowRedirect);
						Fire404(context, path, remappedPath, allowRedirect, false);
					}
				}
			}

			private static void HandleError(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404)
					return;

				if (Is404Fired)
					return;

				var context = ((HttpApplication)source).Context;
				var ex = context.Server.GetLastError();

				if (ex == null)
					return;

				if (AxdTest.IsMatch(context.Request.Path))
				{
					byte[] sleepDuration = new byte[1];
					var prng = new System.Security.Cryptography.RNGCryptoServiceProvider();
					prng.GetBytes(sleepDuration);
					var disposableRng = prng as IDisposable;
					if (disposableRng != null)
						disposableRng.Dispose();

					Thread.Sleep((int)sleepDuration[0]);
					string path;
					string remappedPath;
					bool allowRedirect;
					if (Get404Aspx(context, out path, out remappedPath, out allowRedirect))
						Fire404(context, path, remappedPath, allowRedirect, true);
				}
				else
				{
					var httpException = ex as HttpException;
					if (httpException != null && httpException.GetHttpCode() == 404)
					{
						string path;
						string remappedPath;
						bool allowRedirect;

						if (Validate404Condition(context, out path, out remappedPath, out allowRedirect))
							Fire404(context, path, remappedPath, allowRedirect, true);
					}
				}
			}

			/// <summary>
			/// Catches 404 responses produced without any managed handler, just before the headers
			/// are sent. A response that has a handler, or any other status code, is left as it is.
			/// </summary>
			private static void HandlePreSendRequestHeaders(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404)
					return;

				if (Is404Fired)
					return;

				var context = ((HttpApplication)source).Context;

				if (context.CurrentHandler != null)
					return;

				if (context.Response.StatusCode != 404)
					return;

				string path;
				string remappedPath;
				bool allowRedirect;
				Validate404Condition(context, out path, out remappedPath, out allowRedirect);

				Fire404(context, path, remappedPath, allowRedirect, false);
			}

			private static void Fire404(HttpContext context, string path, string remappedPath, bool allowRedirect, bool clearError)
			{
				Is404Fired = true;

				// Beyond setting the flag, nothing happens unless a page was found and redirects
				// are allowed. As a result, the common ~/404.aspx is used only for sites whose
				// remap path is "~/".
				if (path == null || !allowRedirect)
					return;

				if (clearError)
					context.Server.ClearError();

				Uri context_url = BXSefUrlManager.CurrentUrl;

				// Appends the original path and query to any existing query. For current URL
				// "/a/b?x=1" the suffix is "?x=1&aspxerrorpath=%2fa%2fb%3fx%3d1"; with no query
				// the suffix starts with "?".
				string query = context_url.Query;
				if (string.IsNullOrEmpty(query))
					query = "?";
				else
					query = query + "&";

				query = query + "aspxerrorpath=" + HttpUtility.UrlEncode(context_url.PathAndQuery);

				context.Server.TransferRequest(path + query, true);
			}

			public override void AttachHandlers(HttpApplication context)
			{
				context.PostMapRequestHandler += HandlePostMapRequestHandler;
				context.Error += HandleError;
				context.PreSendRequestHeaders += HandlePreSendRequestHeaders;
			}
		}

		/// <summary>
		/// Prefers the site's own 404.aspx: path is its URL under the site's URL virtual path,
		/// remappedPath is its path under the site directory, and redirects are allowed. Failing
		/// that, the common ~/404.aspx serves as both paths, with redirects allowed only if the
		/// site's remap path is "~/". With neither file present, both paths are null and the result
		/// is false.
		/// </summary>
		private static bool Get404Aspx(HttpContext context, out string path, out string remappedPath, out bool allowRedirect)
		{
			var site = BXSite.Current;

			string localizedPageVirtualPath = site.DirectoryVirtualPath + "404.aspx";
			if (File.Exists(BXPath.MapPath(localizedPageVirtualPath)))
			{
				path = site.UrlVirtualPath + "404.aspx";
				remappedPath = localizedPageVirtualPath;
				allowRedirect = true;
				return true;
			}

			string commondPageVirtualPath = "~/404.aspx";
			if (File.Exists(BXPath.MapPath(commondPageVirtualPath)))
			{
				allowRedirect = site.RemapVirtualPath == "~/";
				remappedPath = path = commondPageVirtualPath;
				return true;
			}

			path = remappedPath = null;
			allowRedirect = false;
			return false;
		}

		private static bool Validate404Condition(HttpContext context, out string path, out string remappedPath, out bool allowRedirect)
		{
			path = remappedPath = null;
			allowRedirect = false;

			var appRelativePath = context.Request.AppRelativeCurrentExecutionFilePath;
			// Paths under ~/nordenex/ never get the custom 404 page.
			if (appRelativePath == null || appRelativePath.StartsWith("~/nordenex/", StringComparison.OrdinalIgnoreCase))
				return false;

			// Also rejects a request for the chosen 404 page itself, compared ignoring case, so a
			// 404 raised while serving that page is not routed back to it.
			if (!Get404Aspx(context, out path, out remappedPath, out allowRedirect) || string.Equals(remappedPath, appRelativePath, StringComparison.InvariantCultureIgnoreCase))
			{
				allowRedirect = false;
				path = remappedPath = null;
				return false;
			}

			return true;
		}
	}
}
