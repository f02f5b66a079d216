using System;
using System.Web;

using Nordenex.Security;
using Nordenex.Services;

namespace Nordenex.Main
{
	/// <summary>
	/// Attaches the core's request handlers: localization (which also activates the request for
	/// the licence), the CSRF session key, and the 404 handling.
	/// </summary>
	public class NordenexHttpModule : IHttpModule
	{
		public void Init(HttpApplication context)
		{
			context.PostAcquireRequestState += BXLoc.HandlePostAcquireRequestState;
			context.PostAcquireRequestState += BXCsrfToken.HandlePostAcquireRequestState;
			BXError404Manager.EnsureEventHandlers(context);
		}

		public void Dispose()
		{
		}
	}
}
