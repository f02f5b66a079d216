using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Nordenex.OpenId.PlugIns.Discovery;

namespace Nordenex.OpenId
{
	/// <summary>
	/// Shared routines of the OpenID consumer: discovery of the provider, reading the response
	/// mode, and the HTTP exchanges with the provider.
	/// </summary>
	public static class Utility
	{
		private const int MaxRedirects = 5;

		/// <summary>
		/// Runs the discovery plug-ins in order on the identity and returns the best endpoint (lowest
		/// priority value) of the first plug-in that finds one; null when none does.
		/// </summary>
		public static DiscoveryResult GetProviderUrl(string identity, IEnumerable<IDiscovery> plugIns)
		{
			if (string.IsNullOrEmpty(identity) || plugIns == null)
				return null;

			foreach (IDiscovery plugIn in plugIns)
			{
				NormalizationEntry entry = plugIn.ProcessId(identity);
				if (entry == null || entry.DiscoveryUrl == null)
					continue;

				string content;
				try
				{
					content = FetchDiscoveryDocument(entry.DiscoveryUrl);
				}
				catch (WebException)
				{
					continue;
				}
				if (string.IsNullOrEmpty(content))
					continue;

				DiscoveryResult[] results = plugIn.Discover(content);
				if (results == null || results.Length == 0)
					continue;

				Array.Sort(results, new DiscoveryResultComparer());
				DiscoveryResult result = results[0];
				if (string.IsNullOrEmpty(result.ClaimedId))
					result.ClaimedId = entry.NormalizedId;
				if (string.IsNullOrEmpty(result.LocalId))
					result.LocalId = result.ClaimedId;
				return result;
			}
			return null;
		}

		/// <summary>
		/// Mode of the OP response named by openid.mode.
		/// </summary>
		public static RequestedMode GetRequestedMode(NameValueCollection arguments)
		{
			string mode = arguments != null ? arguments["openid.mode"] : null;
			switch (mode)
			{
				case "id_res":
					return RequestedMode.IdResolution;
				case "cancel":
					return RequestedMode.CanceledByUser;
				case "setup_needed":
					return RequestedMode.SetupNeeded;
				case "error":
					return RequestedMode.Error;
				default:
					return RequestedMode.None;
			}
		}

		/// <summary>
		/// Reads the document at the URL, asking for XRDS first; an X-XRDS-Location header is
		/// followed once.
		/// </summary>
		internal static string FetchDiscoveryDocument(Uri url)
		{
			for (int i = 0; i < MaxRedirects; i++)
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				request.Accept = "application/xrds+xml, text/html;q=0.9, */*;q=0.1";
				request.AllowAutoRedirect = true;
				request.MaximumAutomaticRedirections = MaxRedirects;

				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				{
					string location = response.Headers["X-XRDS-Location"];
					Uri xrds;
					if (!string.IsNullOrEmpty(location)
						&& (response.ContentType == null || response.ContentType.IndexOf("application/xrds+xml", StringComparison.OrdinalIgnoreCase) < 0)
						&& Uri.TryCreate(response.ResponseUri, location, out xrds)
						&& xrds != url)
					{
						url = xrds;
						continue;
					}

					using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
						return reader.ReadToEnd();
				}
			}
			return null;
		}

		/// <summary>
		/// Posts the arguments form-encoded and reads the key:value lines of the answer.
		/// </summary>
		internal static NameValueCollection PostKeyValue(Uri url, NameValueCollection arguments)
		{
			StringBuilder body = new StringBuilder();
			foreach (string key in arguments.AllKeys)
			{
				if (key == null)
					continue;
				if (body.Length > 0)
					body.Append('&');
				body.Append(HttpUtility.UrlEncode(key)).Append('=').Append(HttpUtility.UrlEncode(arguments[key]));
			}

			byte[] data = Encoding.UTF8.GetBytes(body.ToString());
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.ContentLength = data.Length;
			using (Stream stream = request.GetRequestStream())
				stream.Write(data, 0, data.Length);

			NameValueCollection result = new NameValueCollection();
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					int colon = line.IndexOf(':');
					if (colon > 0)
						result[line.Substring(0, colon)] = line.Substring(colon + 1);
				}
			}
			return result;
		}

		/// <summary>
		/// Adds the arguments to the query of the URL.
		/// </summary>
		internal static Uri BuildUrl(Uri baseUrl, NameValueCollection arguments)
		{
			UriBuilder builder = new UriBuilder(baseUrl);
			StringBuilder query = new StringBuilder(builder.Query.TrimStart('?'));
			foreach (string key in arguments.AllKeys)
			{
				if (key == null)
					continue;
				if (query.Length > 0)
					query.Append('&');
				query.Append(HttpUtility.UrlEncode(key)).Append('=').Append(HttpUtility.UrlEncode(arguments[key]));
			}
			builder.Query = query.ToString();
			return builder.Uri;
		}

		/// <summary>
		/// Normalizes a URL identifier: adds http:// when the scheme is missing and drops the fragment.
		/// </summary>
		internal static string NormalizeUrlId(string openid)
		{
			if (string.IsNullOrEmpty(openid))
				return null;

			string id = openid.Trim();
			if (!id.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !id.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				id = "http://" + id;

			Uri uri;
			if (!Uri.TryCreate(id, UriKind.Absolute, out uri))
				return null;

			UriBuilder builder = new UriBuilder(uri);
			builder.Fragment = string.Empty;
			return builder.Uri.AbsoluteUri;
		}
	}
}
