/*
 * Queries the payment system's results service over HTTP for the current order and stores the raw
 * reply text on the check context. Process reads the shop id, login and password from the payment
 * system's controller settings. It builds a query for a three-day window that ends one hour after
 * the current time in the "Russian Standard Time" zone, sends a GET request, decodes the body and
 * writes it to context.Response.OriginalText. Failures while sending or reading are not thrown;
 * they are recorded in context.Error and context.ErrorText.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Principal;
using System.IO;
using System.Web;
using System.Collections.Specialized;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.Sale;

namespace Nordenex.Sale
{
	public class BXAssistPaymentCheckRequest : Nordenex.BXSalePaymentCheckRequest
	{
		BXSalePaymentCheckContext context = null;
		public override BXSalePaymentCheckContext Context { get { return this.context; } set { this.context = value; } }

		public override void Process()
		{
			if (this.context == null)
				throw new System.InvalidOperationException("Could not find context");
			// An error already recorded by an earlier step ends the call before any request is
			// built or sent.
			if (this.context.Error != BXSalePaymentCheckError.None)
				return;

			BXSalePaymentSystemConfig config = this.context.Config;
			if (config == null)
				throw new System.InvalidOperationException("Could not find SalePaymentSystemConfig");

			string shopIdp = config.ControllerSettings.GetString("shopIdp", string.Empty);
			string login = config.ControllerSettings.GetString("login", string.Empty);
			string password = config.ControllerSettings.GetString("password", string.Empty);

			// ParseQueryString on an empty string gives a collection whose ToString URL-encodes
			// the keys and values into a query string, and the request URL is built from that.
			NameValueCollection url_query = HttpUtility.ParseQueryString(String.Empty);

			url_query["Shop_ID"] = shopIdp;
			url_query["Login"] = login;
			url_query["Password"] = password;
			url_query["ShopOrderNumber"] = this.context.Order.Id.ToString();
			url_query["Success"] = "1";
			url_query["English"] = "1";
			// The semicolon delimiter and the S_FIELDS list fix the layout that the response
			// parser splits: code, recommendation, date, total and currency, in that order.
			url_query["Delimiter"] = ";";

			// The window is computed in that zone and ends one hour ahead, with hours and no
			// minutes sent; a converted time of 14:20 gives EndHour 15, and StartHour is also 15,
			// three days earlier.
			DateTime endTime = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Russian Standard Time").AddHours(1);
			url_query["EndHour"] = endTime.Hour.ToString();
			url_query["EndDay"] = endTime.Day.ToString();
			url_query["EndMonth"] = endTime.Month.ToString();
			url_query["EndYear"] = endTime.Year.ToString();

			DateTime startTime = endTime.AddDays(-3);
			url_query["StartHour"] = startTime.Hour.ToString();
			url_query["StartDay"] = startTime.Day.ToString();
			url_query["StartMonth"] = startTime.Month.ToString();
			url_query["StartYear"] = startTime.Year.ToString();

			url_query["S_FIELDS"] = "Response_Code;Recommendation;Date;Total;Currency";

			HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://test.assist.ru/results/results.cfm?" + url_query.ToString());
			req.Method = "GET";
			// Timeout is in milliseconds, so the call gives up after five seconds, and the
			// resulting WebException is recorded as a Web error.
			req.Timeout = 5000;
			req.AuthenticationLevel = AuthenticationLevel.None;
			req.ImpersonationLevel = TokenImpersonationLevel.None;

			string responseText = string.Empty;
			try
			{
				HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
				{
					// A reply with any status other than OK is reported as a Web error, and its
					// body is not read.
					if (resp.StatusCode != HttpStatusCode.OK)
					{
						this.context.Error = BXSalePaymentCheckError.Web;
						return;
					}

					Encoding respEncoding = null;
					// 1. Try to get encoding from headers
					if (!string.IsNullOrEmpty(resp.CharacterSet))
					{
						// An unknown charset name makes GetEncoding throw; the exception is
						// swallowed so that the Windows-1251 fallback below applies.
						try { respEncoding = Encoding.GetEncoding(resp.CharacterSet); }
						catch { }
					}

					// 2. Default WINDOWS-1251
					if (respEncoding == null)
						respEncoding = Encoding.GetEncoding("WINDOWS-1251");

					// get stream
					Stream respStream = null;
					try
					{
						respStream = resp.GetResponseStream();
						using (StreamReader respStreamReader = new StreamReader(respStream, respEncoding))
							responseText = respStreamReader.ReadToEnd();

						this.context.Response.OriginalText = responseText;
					}
					finally
					{
						// The stream and the response are closed even when reading fails; the
						// exception then reaches the catch blocks below.
						if (respStream != null)
							respStream.Close();
						resp.Close();
					}
				}
			}
			catch (WebException wex)
			{
				this.context.Error = BXSalePaymentCheckError.Web;
				this.context.ErrorText = wex.Message;
			}
			catch (Exception ex)
			{
				// Any failure inside the try that is not a WebException becomes a General error
				// carrying the exception message.
				this.context.Error = BXSalePaymentCheckError.General;
				this.context.ErrorText = ex.Message;
			}
		}
	}
}
