/*
 * Screens each ASP.NET request for XSS and SQL-injection patterns in the query string, the POST
 * body and cookie values. Depending on the configured reaction, it blanks, keeps or rewrites the
 * matched values. Init hooks four pipeline events. PostAuthenticateRequest builds the per-request
 * filter state and stores it in HttpContext.Items under DataKey. It then rewrites the query, wraps
 * the request stream and edits cookies in place. PostAcquireRequestState logs the hits or asks for
 * confirmation, and EndRequest returns the body processors to static pools shared by all module
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Text;
using System.Web;
using System.Web.UI;
using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services.Text;

namespace Nordenex.Security
{
	/// <summary>
	/// Applies the preprocessing and XSS rules of a shared regex collection to single values. The
	/// reaction chosen at construction decides whether a hit blanks the value, keeps it, or has it
	/// rewritten by the rules' replacements.
	/// </summary>
	internal class BXSecurityXssStringFilter
	{
		BXSecurityActiveReactionSettings reaction;
		BXSecurityFilterRegexCollection regexCollection;

		#region Constructor
		public BXSecurityXssStringFilter(BXSecurityFilterRegexCollection regexCollection, BXSecurityActiveReactionSettings reaction)
		{
			this.regexCollection = regexCollection;
			this.reaction = reaction;
		}
		#endregion		

		#region Filter XSS logic
		bool FilterSql(string value, out string result)
		{
			// In the Clear and Leave modes the first matching rule decides, and true is returned
			// even when Leave gives back the value unchanged. Any other reaction falls through to
			// rewriting.
			if (reaction == BXSecurityActiveReactionSettings.ClearDangerousData || reaction == BXSecurityActiveReactionSettings.LeaveDangerousData)
			{
				foreach (var i in regexCollection.SqlRules)
				{
					if (i.Regex.IsMatch(value))
					{
						result = reaction == BXSecurityActiveReactionSettings.ClearDangerousData ? "" : value;
						return true;
					}
				}
			}
			else
			{
				string beforeFilter = "";
				string cur = value;
				// Replacement passes repeat until a whole pass changes nothing, so nested patterns
				// are removed too. For example, a rule stripping "<script>" turns
				// "<scr<script>ipt>" into "<script>" on the first pass and "" on the second. An
				// empty value never enters the loop and is reported as clean.
				while (beforeFilter != cur)
				{
					beforeFilter = cur;
					foreach (var i in regexCollection.SqlRules)
						cur = i.Regex.Replace(cur, i.Replace);
				}
				if (cur != value)
				{
					result = cur;
					return true;
				}
			}

			result = value;
			return false;
		}

		public bool Filter(string value, out string result)
		{
			string beforePreprocess = "";
			string afterPreprocess = value;
			// The value is normalised to a fixed point before the rules run, so rules see the
			// fully preprocessed text.
			while (beforePreprocess != afterPreprocess)
			{
				beforePreprocess = afterPreprocess;
				regexCollection.PreProcess(ref afterPreprocess);
			}

			if (reaction == BXSecurityActiveReactionSettings.ClearDangerousData || reaction == BXSecurityActiveReactionSettings.LeaveDangerousData)
			{
				foreach (var i in regexCollection.XssRules)
				{
					if (i.Regex.IsMatch(afterPreprocess))
					{
						// The match is tested on the preprocessed text, but Leave hands back the
						// original raw value, not the normalised one.
						result = reaction == BXSecurityActiveReactionSettings.ClearDangerousData ? "" : value;
						return true;
					}
				}
			}
			else
			{
				string beforeFilter = "";
				string cur = afterPreprocess;
				while (beforeFilter != cur)
				{
					beforeFilter = cur;
					foreach (var i in regexCollection.XssRules)
						cur = i.Regex.Replace(cur, i.Replace);
				}

				if (cur != afterPreprocess)
				{
					result = cur;
					return true;
				}
			}

			result = value;
			return false;
		}
		#endregion
	}

	/// <summary>
	/// Same detect-or-rewrite logic as the XSS filter, using the SQL rules on the value as given,
	/// with no preprocessing.
	/// </summary>
	internal class BXSecuritySqlStringFilter
	{
		BXSecurityActiveReactionSettings reaction;
		BXSecurityFilterRegexCollection regexCollection;

		#region Constructor
		public BXSecuritySqlStringFilter(BXSecurityFilterRegexCollection regexCollection, BXSecurityActiveReactionSettings reaction)
		{
			this.regexCollection = regexCollection;
			this.reaction = reaction;
		}
		#endregion

		#region Filter SQL logic
		public bool Filter(string value, out string result)
		{
			if (reaction == BXSecurityActiveReactionSettings.ClearDangerousData || reaction == BXSecurityActiveReactionSettings.LeaveDangerousData)
			{
				foreach (var i in regexCollection.SqlRules)
				{
					if (i.Regex.IsMatch(value))
					{
						result = reaction == BXSecurityActiveReactionSettings.ClearDangerousData ? "" : value;
						return true;
					}
				}
			}
			else
			{
				string beforeFilter = "";
				string cur = value;
				while (beforeFilter != cur)
				{
					beforeFilter = cur;
					foreach (var i in regexCollection.SqlRules)
						cur = i.Regex.Replace(cur, i.Replace);
				}
				if (cur != value)
				{
					result = cur;
					return true;
				}
			}

			result = value;
			return false;
		}

		#endregion
	}

	/// <exclude/>
	public class BXSecurityHttpModule : IHttpModule
	{
		/// <summary>
		/// A private object instance serves as the Items key, so no other code can read or
		/// overwrite this request's filter state by name.
		/// </summary>
		static readonly object DataKey = new object();

		/// <summary>
		/// The pools are static and shared across every HttpApplication instance, so each access is
		/// guarded by a lock on the queue itself.
		/// </summary>
		static readonly Queue<BXUrlEncodedProcessor> urlEncodedProcessors = new Queue<BXUrlEncodedProcessor>();
		static readonly Queue<BXMultipartProcessor> multipartProcessors = new Queue<BXMultipartProcessor>();

		static readonly BXSecurityFilterRegexCollection regexCollection = new BXSecurityFilterRegexCollection(" ");

		bool disposed;

		#region Implementation of IHttpModule
		/// <summary>
		/// Disposes every pooled processor, including ones returned by other module instances,
		/// because the queues are static.
		/// </summary>
		public void Dispose()
		{
			if (disposed)
				return;
			disposed = true;

			lock (urlEncodedProcessors)
			{
				foreach (BXUrlEncodedProcessor i in urlEncodedProcessors)
					i.Dispose();
				urlEncodedProcessors.Clear();
			}

			lock (multipartProcessors)
			{
				foreach (BXMultipartProcessor i in multipartProcessors)
					i.Dispose();
				multipartProcessors.Clear();
			}
		}

		public void Init(HttpApplication context)
		{
			context.PostAuthenticateRequest += PostAuthenticateRequest;
			context.PostAcquireRequestState += PostAcquireRequestState;
			context.EndRequest += EndRequest;
			context.Error += Error;
		}

		void PostAuthenticateRequest(object sender, EventArgs e)
		{
			if (!BXSecurityModuleConfiguration.IsSecurityEnabled)
				return;

			HttpApplication context = (HttpApplication)sender;

			if (CheckExclusion(context.Request.Url))
				return;

			// Users allowed the passthrough operation get LeaveDangerousData, so their hits are
			// recorded but their input is not altered.
			bool checkAdmin = BXPrincipal.Current.IsCanOperate(BXSecurityModuleOperations.FilterPassthrough);

			BXSecurityFilterDataInternal data = new BXSecurityFilterDataInternal(regexCollection, !checkAdmin
				? BXSecurityModuleConfiguration.FilterReaction
				: BXSecurityActiveReactionSettings.LeaveDangerousData);
			data.CheckAdmin = checkAdmin;
			// Stored so that PostAcquireRequestState and EndRequest of the same request can find
			// it. It is absent when security is off or the URL is excluded.
			context.Context.Items[DataKey] = data;

			// The query is handled first, then the POST stream wrapper, then cookies. All three
			// feed the same Positives and intrusion collections.
			ProcessGet(context, data);
			ProcessPost(context, data);
			ProcessCookies(context, data);
		}

		void PostAcquireRequestState(object sender, EventArgs e)
		{
			if (!BXSecurityModuleConfiguration.IsSecurityEnabled)
				return;

			HttpContext context = ((HttpApplication)sender).Context;

			if (context.Request.Form.Count < 0)
				return;

			BXSecurityFilterDataInternal data = context.Items[DataKey] as BXSecurityFilterDataInternal;

			// Nothing is done when no value matched, or when PostAuthenticateRequest skipped the
			// request.
			if (data == null || data.Positives == 0)
				return;

			// For ordinary users the values have already been cleaned or rewritten, so only
			// logging remains.
			if (!data.CheckAdmin)
			{
				if (BXSecurityModuleConfiguration.LogAttacks)
					data.LogAttack(context);
				return;
			}

			// A passthrough user's unaltered data is accepted only with a valid CSRF token, taken
			// from the form for POST and from the query otherwise. Without one, the request is
			// transferred to a confirmation page that receives the collected hits.
			if (string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
			{
				if (!BXCsrfToken.CheckTokenFromRequest(context.Request.Form))
				{
					if (BXSecurityModuleConfiguration.LogAttacks)
						data.LogAttack(context);
					context.Server.Transfer(new BXSecurityRequestConfirmationHandler(data), true);
				}
			}
			else if (!BXCsrfToken.CheckTokenFromRequest(context.Request.QueryString))
			{
				if (BXSecurityModuleConfiguration.LogAttacks)
					data.LogAttack(context);
				context.Server.Transfer(new BXSecurityRequestConfirmationHandler(data), true);
			}
		}

		/// <summary>
		/// Runs even when security is disabled, so per-request resources created earlier are still
		/// released.
		/// </summary>
		void EndRequest(object sender, EventArgs e)
		{
			HttpContext context = ((HttpApplication)sender).Context;

			BXSecurityFilterDataInternal data = context.Items[DataKey] as BXSecurityFilterDataInternal;
			if (data == null)
				return;

			if (data.Filter != null)
				data.Filter.Dispose();

			if (data.UrlEncodedProcessor != null)
			{
				data.UrlEncodedProcessor.Cleanup();
				ReleaseUrlEncodedProcessor(data.UrlEncodedProcessor);
			}

			if (data.MultipartProcessor != null)
			{
				data.MultipartProcessor.Cleanup();
				ReleaseMultipartProcessor(data.MultipartProcessor);
			}
		}

		void Error(object sender, EventArgs e)
		{
			if (!BXSecurityModuleConfiguration.IsSecurityEnabled || !BXSecurityModuleConfiguration.LogAttacks)
				return;

			Exception err = ((HttpApplication)sender).Server.GetLastError();
			// Unwraps one level, since page errors commonly arrive wrapped in an outer exception.
			if (err != null && err.InnerException != null)
				err = err.InnerException;
			if (err == null)
				return;

			// Any exception while inspecting TargetSite is swallowed, and the checks for ViewState
			// and CSRF below still run.
			try
			{
				// An event-validation failure is recognised by its ArgumentException type, by
				// ClientScriptManager.ValidateEvent as the throwing method (or unknown), and by
				// both setting names appearing in the message.
				if (err is ArgumentException && err.TargetSite != null
					&& (err.TargetSite.DeclaringType == null
					|| string.Equals(err.TargetSite.DeclaringType.FullName, typeof(ClientScriptManager).FullName))
					&& (string.IsNullOrEmpty(err.TargetSite.Name) || string.Equals(err.TargetSite.Name, "ValidateEvent"))
					&& !string.IsNullOrEmpty(err.Message) && err.Message.Contains("EnableEventValidation") && err.Message.Contains("RegisterForEventValidation"))
				{
					BXSecurityModule.LogAttack(BXSecurityModule.GetMessageRaw("AttackTitle.EventValidation"), BXSecurityAttackType.EventValidation,
						((HttpApplication)sender).Context, null);
					return;
				}
			}
			catch
			{
			}

			if (err is ViewStateException)
			{
				BXSecurityModule.LogAttack(BXSecurityModule.GetMessageRaw("AttackTitle.ViewState"), BXSecurityAttackType.ViewState,
					((HttpApplication)sender).Context, null);
				return;
			}

			if (err is BXCsrfTokenValidationException)
			{
				BXSecurityModule.LogAttack(BXSecurityModule.GetMessageRaw("AttackTitle.NoSignature"), BXSecurityAttackType.Csrf,
					((HttpApplication)sender).Context, null);
			}
		}
		#endregion

		#region Processing logic
		/// <summary>
		/// Runs the filter over every non-empty value and edits the array returned by GetValues.
		/// Changed keys are collected and written back after the scan, because Remove during the
		/// scan would shift the indexes. Re-added keys move to the end of the collection: for
		/// a=1&amp;b=&lt;x&gt;&amp;c=2 the order becomes a, c, b.
		/// </summary>
		static bool ProcessNameValueCollection(BXSecurityStringFilter stringFilter, NameValueCollection collection)
		{
			bool replaced = false;
			int keysCount = collection.Count;
			List<KeyValuePair<string, string[]>> replacedKeys = null;
			for (int k = 0; k < keysCount; k++)
			{
				string key = collection.GetKey(k);
				string[] allVals = collection.GetValues(k);
				bool replacedKey = false;
				for (int v = 0; v < allVals.Length; v++)
				{
					string filtered;
					if(!string.IsNullOrEmpty(allVals[v]) && stringFilter(key, allVals[v], out filtered))
					{
						allVals[v] = filtered;
						if (!replaced)
						{
							replacedKeys = new List<KeyValuePair<string, string[]>>();
							replaced = true;
						}
						if (!replacedKey)
						{
							replacedKeys.Add(new KeyValuePair<string, string[]>(key, allVals));
							replacedKey = true;
						}
					}
				}
			}

			if (replacedKeys != null)
				foreach (var key in replacedKeys)
				{
					collection.Remove(key.Key);
					foreach (string i in key.Value)
						collection.Add(key.Key, i);
				}

			return replaced;
		}

		static void ProcessGet(HttpApplication context, BXSecurityFilterDataInternal data)
		{
			string query = context.Request.Url.Query;

			if (!string.IsNullOrEmpty(query))
			{
				// ParseQueryString gives a writable collection, unlike Request.QueryString, so
				// values can be replaced and serialised back.
				NameValueCollection inQuery = HttpUtility.ParseQueryString(query);

				// The path is rewritten only when something changed. The filtered query then
				// replaces the original for the rest of the pipeline.
				if (ProcessNameValueCollection(data.GetFilter(), inQuery))
					context.Context.RewritePath(context.Request.AppRelativeCurrentExecutionFilePath, string.Empty, inQuery.ToString(), true);
			}
		}

		/// <summary>
		/// Form fields are not read here. Instead Request.Filter is wrapped, so the body is
		/// filtered as a stream when ASP.NET first reads it.
		/// </summary>
		static void ProcessPost(HttpApplication context, BXSecurityFilterDataInternal data)
		{
			if (string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
			{
				IBXRequestProcessor processor;
				if (context.Request.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.InvariantCultureIgnoreCase))
				{
					BXUrlEncodedProcessor p = GetUrlEncodedProcessor();
					p.Init(context.Request.Filter, context.Request.ContentEncoding, data.PostFilter());
					processor = p;
					data.UrlEncodedProcessor = p;
				}
				else if (context.Request.ContentType.StartsWith("multipart/form-data", StringComparison.InvariantCultureIgnoreCase))
				{
					BXMultipartProcessor p = GetMultipartProcessor();
					// Multipart delimiter lines are the boundary parameter prefixed with two
					// hyphens.
					p.Init(context.Request.Filter, context.Request.ContentEncoding, Encoding.ASCII.GetBytes("--" + BXMultipartProcessor.GetAttributeFromHeader(context.Request.ContentType, "boundary")), data.PostFilter(), data.FileFilter());
					processor = p;
					data.MultipartProcessor = p;
				}
				else
				{
					// Only an empty or whitespace content type raises an exception. Other content
					// types pass through unfiltered.
					if (BXStringUtility.IsNullOrTrimEmpty(context.Request.ContentType))
						throw new BXSecurityException("Unsupported POST content type: " + context.Request.ContentType);
					return;
				}

				// Kept in the filter data so that EndRequest can dispose it.
				BXSecurityRequestFilter filter = new BXSecurityRequestFilter(processor);
				data.Filter = filter;
				context.Request.Filter = filter;
			}
		}

		/// <summary>
		/// Each cookie's Values collection is filtered in place. Hits are recorded through
		/// CookieFilter, and the boolean result is not needed.
		/// </summary>
		static void ProcessCookies(HttpApplication context, BXSecurityFilterDataInternal data)
		{
			HttpCookieCollection allCookies = context.Request.Cookies;

			for (int k = context.Request.Cookies.Count, i = 0; i < k; i++)
			{
				ProcessNameValueCollection(data.CookieFilter(), allCookies[i].Values);
			}
		}
		#endregion

		#region Parsers management
		/// <summary>
		/// Reuses a pooled processor when one is available and creates a new one otherwise. Init is
		/// called by the caller before each use.
		/// </summary>
		static BXUrlEncodedProcessor GetUrlEncodedProcessor()
		{
			lock (urlEncodedProcessors)
			{
				if (urlEncodedProcessors.Count == 0)
					return new BXUrlEncodedProcessor();
				return urlEncodedProcessors.Dequeue();
			}
		}

		static BXMultipartProcessor GetMultipartProcessor()
		{
			lock (multipartProcessors)
			{
				if (multipartProcessors.Count == 0)
					return new BXMultipartProcessor();
				return multipartProcessors.Dequeue();
			}
		}

		/// <summary>
		/// After this module instance is disposed, processors are disposed instead of being pooled,
		/// so none are left behind after Dispose has emptied the queues.
		/// </summary>
		void ReleaseUrlEncodedProcessor(BXUrlEncodedProcessor processor)
		{
			if (disposed)
			{
				processor.Dispose();
				return;
			}

			processor.Cleanup();
			lock (urlEncodedProcessors)
				urlEncodedProcessors.Enqueue(processor);
		}

		void ReleaseMultipartProcessor(BXMultipartProcessor processor)
		{
			if (disposed)
			{
				processor.Dispose();
				return;
			}

			processor.Cleanup();
			lock (multipartProcessors)
				multipartProcessors.Enqueue(processor);
		}
		#endregion

		/// <summary>
		/// The decoded request path is matched against the current site's exclusion regexes. When
		/// there is no current site, nothing is excluded.
		/// </summary>
		bool CheckExclusion(Uri url)
		{
			string absPath = HttpUtility.UrlDecode(url.AbsolutePath);

			BXSite site = BXSite.Current;
			if (site == null)
				return false;

			foreach (Regex reg in BXSecurityModuleConfiguration.GetRegexCache(((BXEntity)site).TextEncoder.Decode(site.Id)))
			{
				if (reg.IsMatch(absPath))
					return true;
			}

			return false;
		}
	}
}
