using System;
using System.Collections.Generic;
using System.Web;

namespace Nordenex.Services
{
	/// <summary>
	/// Tells the public (search engine friendly) address of a request, the one the visitor asked
	/// for, whatever path the request was rewritten to afterwards.
	/// </summary>
	public static class BXSefUrlManager
	{
		/// <summary>
		/// The public address of the current request.
		/// </summary>
		public static Uri CurrentUrl
		{
			get { return GetUrl(HttpContext.Current); }
		}

		/// <summary>
		/// The public address of the request: the raw URL the client sent, resolved against the
		/// request's scheme and host.
		/// </summary>
		public static Uri GetUrl(HttpContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			HttpRequest request = context.Request;
			return new Uri(request.Url, request.RawUrl);
		}

		/// <summary>
		/// The addresses of the current request, latest first: the address now executed and, when
		/// the request was rewritten, the public address it came from.
		/// </summary>
		public static IEnumerable<Uri> UrlStack
		{
			get
			{
				HttpContext context = HttpContext.Current;
				if (context == null)
					yield break;

				Uri executed = context.Request.Url;
				yield return executed;

				Uri requested = GetUrl(context);
				if (!string.Equals(requested.PathAndQuery, executed.PathAndQuery, StringComparison.Ordinal))
					yield return requested;
			}
		}
	}
}
