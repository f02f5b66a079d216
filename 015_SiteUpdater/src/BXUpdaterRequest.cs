using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Web;

namespace SiteUpdater
{
	/// <summary>
	/// Формирует запросы к серверу обновлений: POST с параметрами формы, без кэша, через прокси
	/// из настроек. The proxy is taken from the config when the requester is made, so the updater
	/// builds a new requester whenever the config refreshes.
	/// </summary>
	public class BXUpdaterRequest
	{
		private BXSiteUpdater updater;
		private IWebProxy proxy;

		// Requests started by BeginRequest, until EndRequest takes their response.
		private Dictionary<IAsyncResult, HttpWebRequest> pending = new Dictionary<IAsyncResult, HttpWebRequest>();

		public BXUpdaterRequest(BXSiteUpdater updater)
		{
			this.updater = updater;

			BXUpdaterConfig config = updater.Config;
			if (config.UseProxy)
			{
				WebProxy webProxy = new WebProxy();
				webProxy.Address = new Uri(config.ProxyAddress);
				webProxy.Credentials = new NetworkCredential(config.ProxyUsername, config.ProxyPassword);
				this.proxy = webProxy;
			}
		}

		/// <summary>
		/// Posts parameters to url and returns the server's response. Network errors and error
		/// statuses of the server throw WebException.
		/// </summary>
		public HttpWebResponse Request(string url, string lang, Dictionary<string, string> parameters)
		{
			HttpWebRequest request = CreateRequest(url, lang, parameters);
			return (HttpWebResponse)request.GetResponse();
		}

		/// <summary>
		/// Asynchronous Request: the parameters are sent at once, the response is awaited in the
		/// background and taken with EndRequest.
		/// </summary>
		public IAsyncResult BeginRequest(string url, string lang, Dictionary<string, string> parameters, AsyncCallback callback, object state)
		{
			HttpWebRequest request = CreateRequest(url, lang, parameters);
			lock (pending)
			{
				IAsyncResult result = request.BeginGetResponse(callback, state);
				pending.Add(result, request);
				return result;
			}
		}

		public HttpWebResponse EndRequest(IAsyncResult result)
		{
			HttpWebRequest request;
			lock (pending)
			{
				if (!pending.TryGetValue(result, out request))
					throw new ArgumentException("The result was not returned by BeginRequest", "result");
				pending.Remove(result);
			}
			return (HttpWebResponse)request.EndGetResponse(result);
		}

		private HttpWebRequest CreateRequest(string url, string lang, Dictionary<string, string> parameters)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			if (!string.IsNullOrEmpty(lang))
				request.Headers[HttpRequestHeader.AcceptLanguage] = lang;
			if (proxy != null)
				request.Proxy = proxy;

			StringBuilder body = new StringBuilder();
			if (parameters != null)
			{
				foreach (KeyValuePair<string, string> parameter in parameters)
				{
					if (body.Length > 0)
						body.Append('&');
					body.Append(HttpUtility.UrlEncode(parameter.Key, Encoding.UTF8));
					body.Append('=');
					body.Append(HttpUtility.UrlEncode(parameter.Value ?? "", Encoding.UTF8));
				}
			}

			byte[] data = Encoding.UTF8.GetBytes(body.ToString());
			request.ContentLength = data.Length;
			using (Stream stream = request.GetRequestStream())
			{
				stream.Write(data, 0, data.Length);
			}

			return request;
		}
	}
}
