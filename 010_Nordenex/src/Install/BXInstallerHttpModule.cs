/*
 * Intercepts every request at BeginRequest. Any app-relative path starting with ~/sef/url/test/,
 * compared ignoring case, gets a plain-text 200 reply of "SUCCESS", and Response.End stops further
 * processing. All other requests pass through untouched.
 */
using System;
using System.Web;

namespace Nordenex.Install
{
	public class BXInstallerHttpModule : IHttpModule
	{
		public void Dispose()
		{
			// do nothing
		}

		public void Init(HttpApplication context)
		{
			context.BeginRequest += context_BeginRequest;
		}

		void context_BeginRequest(object sender, EventArgs e)
		{
			HttpApplication app = (HttpApplication)sender;
			if (app.Request.AppRelativeCurrentExecutionFilePath.StartsWith("~/sef/url/test/", StringComparison.OrdinalIgnoreCase))
			{
				app.Response.StatusCode = 200;
				app.Response.ContentType = "text/plain";
				app.Response.Write("SUCCESS");
				app.Response.End();
			}
		}
	}
}
