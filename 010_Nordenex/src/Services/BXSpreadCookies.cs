/*
 * Collects cookies set during a request and re-issues them on every site domain. AddCookie records
 * them for the request and in the session. Flush serializes and signs them, then returns hidden
 * image tags that call a handler on each domain. Restore checks a signature and appends the
 * decoded cookies to the response for the requesting host. The pending list lives in
 * HttpContext.Items for one request and in session state between requests, so cookies added before
 * a redirect can still be flushed on the next page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;

namespace Nordenex.Services
{
	/// <summary>
	/// Cookie manager to received cookies by other domains.
	/// </summary>
	public class BXSpreadCookies
	{
		/// <summary>
		/// Separator between name, value and path. The byte 0xFE never occurs in UTF-8 encoded
		/// text, so it cannot collide with bytes of the strings.
		/// </summary>
		private const byte S1 = 0xFE;
		private const byte S2 = 0xFF;

		/// <summary>
		/// A private object serves as the Items key, so no string key used elsewhere can overwrite
		/// the instance.
		/// </summary>
		private static readonly object Key = new object();
		
		private List<CookieInfo> cookies;

		private BXSpreadCookies(List<CookieInfo> cookies)
		{
			if (cookies == null)
				throw new ArgumentNullException("cookies");

			this.cookies = cookies;
		}

		/// <summary>
		/// Creates and stores an empty instance when neither the request nor the session holds one,
		/// so adding always has a list to work on.
		/// </summary>
		private static BXSpreadCookies Current
		{
			get
			{
				BXSpreadCookies current = TryGetCurrent();
				if (current == null)
					HttpContext.Current.Items[Key] = current = new BXSpreadCookies(new List<CookieInfo>());
				return current;
			}
		}

		/// <summary>
		/// Returns null without creating anything, which lets Flush do no work when nothing was
		/// added. When the session has no saved list, the cast yields null and the constructor
		/// throws; the catch turns that into a null result.
		/// </summary>
		private static BXSpreadCookies TryGetCurrent()
		{
			object current = HttpContext.Current.Items[Key];
			if (current != null)
				return (BXSpreadCookies)current;

			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				if (session != null)
				{
					BXSpreadCookies cookies = new BXSpreadCookies((List<CookieInfo>)session["Nordenex.SpreadCookiesCollection"]);
					HttpContext.Current.Items[Key] = cookies;
					return cookies;
				}	
			}
			catch
			{
			}
			return null;
		}

		public static void AddCookie(HttpCookie cookie)
		{
			// Removing any entry with the same name first means the last value set for a name
			// wins. This holds even for an HttpOnly cookie, which then leaves no entry at all.
			Current.cookies.RemoveAll(x => (x.Name == cookie.Name));
			// An HttpOnly cookie is not spread: its value would travel in the page's markup and in
			// the image URLs, where scripts and logs can read it.
			if (cookie.HttpOnly)
				return;
			Current.cookies.Add(new CookieInfo{
				Path = cookie.Path,
				Value = cookie.Value,
				Name = cookie.Name,
				Expires = cookie.Expires,
				HttpOnly = cookie.HttpOnly,
				Secure = cookie.Secure
			});

			// Saving the list in the session lets a later request in the same session flush it.
			HttpSessionState session = HttpContext.Current.Session;
			if (session != null)
				session["Nordenex.SpreadCookiesCollection"] = Current.cookies;
		}

		public static string Flush()
		{
			BXSpreadCookies current = TryGetCurrent();
			if (current == null)
				return "";

			if (current.cookies.Count == 0)
				return "";

			Uri uri = BXSefUrlManager.CurrentUrl;
			

			
			string data;
			string sign64;

			// Each cookie is written as UTF-8 name, 0xFE, value, 0xFE, path, 0xFE, then 8 bytes of
			// Expires ticks and one byte each for HttpOnly and Secure. Restore parses this same
			// layout.
			using (MemoryStream stream = new MemoryStream())
			{
				UTF8Encoding encoding = new UTF8Encoding(false);
				byte[] buffer;

				foreach (var cookie in current.cookies)
				{
					buffer = encoding.GetBytes(cookie.Name ?? "");
					stream.Write(buffer, 0, buffer.Length);
					stream.WriteByte(S1);

					buffer = encoding.GetBytes(cookie.Value ?? "");
					stream.Write(buffer, 0, buffer.Length);
					stream.WriteByte(S1);

					buffer = encoding.GetBytes(cookie.Path ?? "");
					stream.Write(buffer, 0, buffer.Length);
					stream.WriteByte(S1);

					buffer = BitConverter.GetBytes(cookie.Expires.Ticks);
					stream.Write(buffer, 0, buffer.Length);

					buffer = BitConverter.GetBytes(cookie.HttpOnly);
					stream.Write(buffer, 0, buffer.Length);

					buffer = BitConverter.GetBytes(cookie.Secure);
					stream.Write(buffer, 0, buffer.Length);
				}

				// GetBuffer can return more bytes than were written, so both encodings use
				// stream.Length as the count.
				data = Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length);

				sign64 = Convert.ToBase64String(ComputeSignature(stream.GetBuffer(), (int)stream.Length));
			}

			// The list is cleared once the data is encoded, so each pending cookie is emitted in
			// only one Flush.
			ClearCurrent();

			BXSiteDomainCollection domains = BXSite.GetSiteDomainCollection();

			List<string> options = new List<string>(domains.Count);
			// Builds a sorted, lower-cased list without duplicates: BinarySearch returns the
			// complement of the insertion point when a domain is missing.
			foreach (BXSiteDomain domain in domains)
			{
				string opt = domain.Domain.Trim(BXSite.DomainTrim).ToLowerInvariant();
				if (opt.Length == 0)
					continue;
				
				int res = options.BinarySearch(opt); // если он нашелся, то нам не нужно добавлять
				if (res < 0)
					options.Insert(~res, opt); // то вставляем его в правильное место)
			}

			// Удаляем поддомены, если существует домен старшего уровня
			options.Sort(Sort);
			// After sorting by length, each domain is compared with every one before it. For
			// example, "shop.example.com" ends with "example.com", and a dot precedes that suffix
			// at index 4, so it is removed. "myexample.com" is kept because a letter precedes the
			// suffix.
			for (int i = options.Count - 1; i > 0; i--)
			{
				for (int j = i - 1; j >= 0; j--)
				{
					if (options[i].Length != options[j].Length &&
						String.Compare(options[i], options[i].Length - options[j].Length, options[j], 0, options[j].Length) == 0 &&
						options[i][options[i].Length - options[j].Length - 1] == '.' 
						)
					{
						options.RemoveAt(i);
						break;
					}
				}
			}

			if (options.Count == 0)
				return "";

			StringBuilder nativeResult = new StringBuilder();
			foreach (string option in options)
			{
				// Writes one hidden image per remaining domain. Each uses the current URL's
				// scheme, adds a port only when it is not the default, and carries the URL-encoded
				// data and signature as d and s.
				nativeResult.AppendFormat(
					"<img src=\"{0}://{3}{1}{2}{4}?d={5}&s={6}\" alt=\"\" style=\"width:0px; height:0px; position:absolute; left:-1px; top:-1px;\" />",
					uri.Scheme, uri.IsDefaultPort ? "" : ":", uri.IsDefaultPort ? "" : uri.Port.ToString(), option, VirtualPathUtility.ToAbsolute("~/nordenex/handlers/Main/Spread.ashx"),
					HttpUtility.UrlEncode(data), HttpUtility.UrlEncode(sign64)
				);
			}
			return nativeResult.ToString();
		}

		private static void ClearCurrent()
		{
			Current.cookies.Clear();
			HttpSessionState session = HttpContext.Current.Session;
			if (session != null)
				session.Remove("Nordenex.SpreadCookiesCollection");
		}

		public static void Restore(byte[] data, byte[] signature)
		{
			UTF8Encoding encoding = new UTF8Encoding(false);

			// Data whose HMAC does not match is ignored without error. The key includes the
			// application path and machine name, so only the same application on the same machine
			// produces a matching signature.
			if (!BufferEquals(signature, ComputeSignature(data, data.Length)))
				return;



			// A leading dot sets the cookie domain to the request host including its subdomains.
			string host = HttpContext.Current.Request.Url.Host;
			if (!host.StartsWith("."))
				host = "." + host;


			int index = 0;
			int len = 0;
			
			// Parsing stops quietly at the first missing separator, or when fewer than 8 bytes
			// remain for the ticks. Cookies read before that point have already been appended.
			while (index < data.Length)
			{
				int nameOffset = Array.IndexOf(data, S1, index);
				if (nameOffset == -1)
					return;
				len = nameOffset - index;
				string name = len <= 0 ? "" : encoding.GetString(data, index,  len);
				index = nameOffset + 1;

				int valueOffset = Array.IndexOf(data, S1, index);
				if (valueOffset == -1)
					return;
				len = valueOffset - index;
				string value = len <= 0 ? "" : encoding.GetString(data, index, len);
				index = valueOffset + 1;

				int pathOffset = Array.IndexOf(data, S1, index);
				if (pathOffset == -1)
					return;
				len = pathOffset - index;
				string path = len <= 0 ? "" : encoding.GetString(data, index, len);
				index = pathOffset + 1;

				if (data.Length < index + 8)
					return;

				DateTime expires = new DateTime(BitConverter.ToInt64(data, index));
				index += 8;
				bool httpOnly = BitConverter.ToBoolean(data, index++);
				bool secure = BitConverter.ToBoolean(data, index++);

				HttpContext.Current.Response.AppendCookie(new HttpCookie(name, value)
				{
					Path = path,
					Expires = expires,
					HttpOnly = httpOnly,
					Secure = secure,
					Domain = host
				});
			}
		}

		/// <summary>
		/// Computes an HMAC-SHA256 over the first count bytes. The key is the bytes from GetKeyMD5
		/// followed by the UTF-8 application physical path and the machine name.
		/// </summary>
		private static byte[] ComputeSignature(byte[] data, int count)
		{
			UTF8Encoding encoding = new UTF8Encoding(false);
			using (MemoryStream keyStream = new MemoryStream())
			{
				byte[] buffer = SiteUpdater.BXSiteUpdater.GetKeyMD5();
				keyStream.Write(buffer, 0, buffer.Length);
				buffer = encoding.GetBytes(HostingEnvironment.ApplicationPhysicalPath);
				keyStream.Write(buffer, 0, buffer.Length);
				buffer = encoding.GetBytes(Environment.MachineName);
				keyStream.Write(buffer, 0, buffer.Length);

				using (HMACSHA256 hmac = new HMACSHA256(keyStream.ToArray()))
					return hmac.ComputeHash(data, 0, count);
			}
		}

		/// <summary>
		/// ORs the XOR of every byte pair instead of returning at the first difference, so the time
		/// taken does not depend on where the buffers differ.
		/// </summary>
		static bool BufferEquals(byte[] a, byte[] b)
		{
			if (a == b)
				return true;
			if (a.Length != b.Length)
				return false;

			int diff = 0;
			for (int i = 0; i < a.Length; i++)
				diff |= a[i] ^ b[i];
			return diff == 0;
		}

		/// <summary>
		/// Orders by length only. The subdomain pass does not depend on the order among equal
		/// lengths, because it skips pairs of the same length.
		/// </summary>
		private static int Sort(string a, string b)
		{
			return a.Length - b.Length;
		}

		/// <summary>
		/// Serializable so that the list can be kept in session state stores that serialize their
		/// values.
		/// </summary>
		[Serializable]
		private class CookieInfo
		{
			public string Name;
			public string Value;
			public string Path;
			public bool Secure;
			public bool HttpOnly;
			public DateTime Expires;
		}
	}
}
