using System;
using System.Web;

namespace Nordenex
{
	/// <summary>
	/// Helpers for URIs of the site. A relative URI here is the path from the application root
	/// without a leading "~/" or "/", followed by its query, e.g. "en/news/?page=2"; the same form as
	/// <see cref="Nordenex.IO.BXPath.ToRelativePath"/> gives for paths.
	/// </summary>
	public class BXUri
	{
		private string uri;

		/// <summary>
		/// Wraps a URI of any <see cref="BXUriType"/>.
		/// </summary>
		public BXUri(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");
			this.uri = uri;
		}

		/// <summary>
		/// The URI with scheme and host; a relative URI is taken from the current request.
		/// </summary>
		public string AbsoluteUri
		{
			get { return ToAbsoluteUri(uri); }
		}

		/// <summary>
		/// Tells the kind of the URI: "http://host/a" is Absolute, "~/a" AppRelative, "?a=1" Query,
		/// "/a" and "a/b" Relative; an empty string is Unknown.
		/// </summary>
		public static BXUriType GetUriType(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			string s = uri.Trim();
			if (s.Length == 0)
				return BXUriType.Unknown;
			if (s[0] == '~')
				return BXUriType.AppRelative;
			if (s[0] == '?')
				return BXUriType.Query;
			if (s.StartsWith("//", StringComparison.Ordinal))
				return BXUriType.Absolute;

			// A scheme ("http:", "mailto:") comes before any slash, query or fragment.
			int colon = s.IndexOf(':');
			int delimiter = s.IndexOfAny(new char[] { '/', '?', '#' });
			Uri absolute;
			if (colon > 0 && (delimiter < 0 || colon < delimiter) && Uri.TryCreate(s, UriKind.Absolute, out absolute))
				return BXUriType.Absolute;

			return BXUriType.Relative;
		}

		/// <summary>
		/// Converts the URI to the relative form: "~/en/a.aspx?x=1", "/app/en/a.aspx?x=1" and an
		/// absolute URI of the current host all give "en/a.aspx?x=1"; a query alone is added to the
		/// current page. An absolute URI of another host is returned unchanged.
		/// </summary>
		public static string ToRelativeUri(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			string s = uri.Trim();
			string path;
			string query;
			switch (GetUriType(s))
			{
				case BXUriType.Unknown:
					return string.Empty;

				case BXUriType.Absolute:
					Uri absolute;
					HttpContext context = HttpContext.Current;
					if (context == null
						|| !Uri.TryCreate(s.StartsWith("//", StringComparison.Ordinal) ? context.Request.Url.Scheme + ":" + s : s, UriKind.Absolute, out absolute)
						|| !string.Equals(absolute.Authority, context.Request.Url.Authority, StringComparison.OrdinalIgnoreCase))
						return uri;
					path = absolute.AbsolutePath;
					query = absolute.Query + absolute.Fragment;
					break;

				case BXUriType.Query:
					path = HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath;
					query = s;
					break;

				default:
					SplitQuery(s, out path, out query);
					break;
			}

			if (path.StartsWith("/", StringComparison.Ordinal))
				path = VirtualPathUtility.ToAppRelative(path);
			if (path.StartsWith("~", StringComparison.Ordinal))
				path = path.Substring(1);

			return path.TrimStart('/', '\\') + query;
		}

		/// <summary>
		/// Converts the URI to the form relative to the application root; see <see cref="ToRelativeUri"/>.
		/// </summary>
		public static string ToAppRelativeUri(string uri)
		{
			return ToRelativeUri(uri);
		}

		/// <summary>
		/// Converts the URI to an absolute one, taking scheme and host from the current request.
		/// </summary>
		public static string ToAbsoluteUri(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			if (GetUriType(uri) == BXUriType.Absolute && !uri.Trim().StartsWith("//", StringComparison.Ordinal))
				return uri.Trim();

			string relative = ToRelativeUri(uri);
			if (GetUriType(relative) == BXUriType.Absolute)
				return relative;

			string path;
			string query;
			SplitQuery(relative, out path, out query);

			Uri requestUrl = HttpContext.Current.Request.Url;
			return requestUrl.Scheme + "://" + requestUrl.Authority + VirtualPathUtility.ToAbsolute("~/" + path) + query;
		}

		/// <summary>
		/// Joins two URIs with one slash between them; an absolute second URI is returned as is.
		/// </summary>
		public static string Combine(string uri1, string uri2)
		{
			if (string.IsNullOrEmpty(uri2))
				return uri1 ?? string.Empty;
			if (string.IsNullOrEmpty(uri1) || GetUriType(uri2) == BXUriType.Absolute)
				return uri2;

			bool slash1 = uri1.EndsWith("/", StringComparison.Ordinal);
			bool slash2 = uri2.StartsWith("/", StringComparison.Ordinal);
			if (slash1 && slash2)
				return uri1 + uri2.Substring(1);
			if (slash1 || slash2 || uri2[0] == '?')
				return uri1 + uri2;
			return uri1 + "/" + uri2;
		}

		/// <summary>
		/// The URI without its query and fragment.
		/// </summary>
		public static string GetPath(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			int index = uri.IndexOfAny(new char[] { '?', '#' });
			return index >= 0 ? uri.Substring(0, index) : uri;
		}

		/// <summary>
		/// Trims white space and slashes from the end of the URI, so "news/ " becomes "news".
		/// </summary>
		public static string TrimEnd(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			return uri.TrimEnd(' ', '\t', '\r', '\n', '/', '\\');
		}

		/// <summary>
		/// Determines whether two URIs lead to the same address: the paths are compared without
		/// case and trailing slashes, the queries exactly.
		/// </summary>
		public static bool Equals(string uri1, string uri2)
		{
			if (string.IsNullOrEmpty(uri1) && string.IsNullOrEmpty(uri2))
				return true;
			if (string.IsNullOrEmpty(uri1) || string.IsNullOrEmpty(uri2))
				return false;

			string path1, query1, path2, query2;
			SplitQuery(ToRelativeUri(uri1), out path1, out query1);
			SplitQuery(ToRelativeUri(uri2), out path2, out query2);

			return string.Equals(TrimEnd(path1), TrimEnd(path2), StringComparison.OrdinalIgnoreCase)
				&& string.Equals(query1, query2, StringComparison.Ordinal);
		}

		private static void SplitQuery(string uri, out string path, out string query)
		{
			int index = uri.IndexOfAny(new char[] { '?', '#' });
			if (index >= 0)
			{
				path = uri.Substring(0, index);
				query = uri.Substring(index);
			}
			else
			{
				path = uri;
				query = string.Empty;
			}
		}
	}
}
