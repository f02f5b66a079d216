using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Principal;
using System.Text;

namespace Nordenex.Sale.Service
{
	/// <summary>
	/// Plain HTTP calls of the delivery services.
	/// </summary>
	public static class BXWebRequestHelper
	{
		/// <summary>
		/// A request to the url with the given method and timeout in milliseconds.
		/// </summary>
		public static HttpWebRequest CreateRequest(string url, string method, int timeout)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = method;
			request.Timeout = timeout;
			request.AuthenticationLevel = AuthenticationLevel.None;
			request.ImpersonationLevel = TokenImpersonationLevel.None;
			return request;
		}

		/// <summary>
		/// Sends the request and reads the body with the response's charset, else with the named
		/// encoding. A timeout or other transport failure gives RequestTimeout and an empty body;
		/// an HTTP error gives its status.
		/// </summary>
		public static HttpStatusCode ProcessRequest(HttpWebRequest request, string defaultEncoding, out string content)
		{
			content = string.Empty;
			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException ex)
			{
				HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
				if (errorResponse == null)
					return HttpStatusCode.RequestTimeout;
				HttpStatusCode status = errorResponse.StatusCode;
				errorResponse.Close();
				return status;
			}

			try
			{
				Encoding encoding = null;
				if (!string.IsNullOrEmpty(response.CharacterSet))
				{
					try { encoding = Encoding.GetEncoding(response.CharacterSet); }
					catch (ArgumentException) { }
				}
				if (encoding == null)
					encoding = Encoding.GetEncoding(defaultEncoding);

				using (Stream stream = response.GetResponseStream())
				using (StreamReader reader = new StreamReader(stream, encoding))
					content = reader.ReadToEnd();

				return response.StatusCode;
			}
			finally
			{
				response.Close();
			}
		}
	}
}
