using System;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Nordenex.Security;
using System.Web.UI;

namespace Nordenex.Security
{
	public static class BXCsrfToken
	{
		/// <summary>
		/// A private object key cannot collide with any string key another module puts in
		/// HttpContext.Items.
		/// </summary>
		private static readonly object SessionIdKey = new object();

		/// <summary>
		/// Handles the PostAcquireRequestState event of the HttpApplication instance.
		/// </summary>
		/// <param name="source">The source of the event.</param>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		internal static void HandlePostAcquireRequestState(object source, EventArgs e)
		{
			// HttpContext.Current can be null when the event is raised, so the context is taken
			// from the application that raised it.
			HttpContext context = HttpContext.Current ?? ((HttpApplication)source).Context;
			if (context.Session != null)
			{
				// Stores the session ID for this request only, so GenerateToken can still build
				// the token later in the request when Session is null.
				context.Items[SessionIdKey] = context.Session.SessionID;
			}
		}

		private const string DefaultName = "bxValidationToken";

		/// <summary>
		/// Gets the key with which the token is identified in collections.
		/// </summary>
		/// <value>The token key.</value>
		public static string TokenKey
		{
			get
			{
				return DefaultName;
			}
		}

		/// <summary>
		/// Generates the token.
		/// </summary>
		/// <returns>
		/// A token that relates to the current session.
		/// </returns>
		public static string GenerateToken()
		{
			if (HttpContext.Current == null)
			{
				throw new InvalidOperationException("HttpContext is not available");
			}
			string key;
			if (HttpContext.Current.Session != null)
			{
				key = HttpContext.Current.Session.SessionID;
			}
			else
			{
				// Falls back to the ID captured in PostAcquireRequestState; it is null if that
				// handler did not run or there was no session.
				key = (string)HttpContext.Current.Items[SessionIdKey];
			}

			// With no session ID the token is empty, and CheckToken never accepts an empty
			// expected token.
			if (key == null)
			{
				return String.Empty;
			}
			byte[] hash;
			using (SHA256 hashProvider = SHA256.Create())
			{
				// Encoding.Unicode is UTF-16, so each character hashes as two bytes; changing the
				// encoding changes every issued token.
				hash = hashProvider.ComputeHash(Encoding.Unicode.GetBytes(key));
			}
			// The 32 SHA-256 bytes become 64 lowercase hex characters.
			StringBuilder builder = new StringBuilder(hash.Length * 2);
			for (int i = 0; i < hash.Length; i++)
			{
				builder.Append(hash[i].ToString("x2"));
			}
			return builder.ToString();
		}

		/// <summary>
		/// Checks the provided token.
		/// </summary>
		/// <param name="token">The token.</param>
		/// <returns>
		/// 	<c>true</c> if the <paramref name="token"/> is valid; otherwise, <c>false</c>.
		/// </returns>
		public static bool CheckToken(String token)
		{
			if (token == null)
			{
				throw new ArgumentNullException("token");
			}
			string compareWith = GenerateToken();
			// Case is ignored, so an uppercase hex token from a client also matches.
			return !String.IsNullOrEmpty(compareWith) && String.Equals(compareWith, token, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Validates the token.
		/// </summary>
		/// <param name="token">The token.</param>
		/// <exception cref="BXCsrfTokenValidationException">If invalid token is specified.</exception>
		public static void ValidateToken(String token)
		{
			// A null token is reported as a validation failure instead of reaching the
			// ArgumentNullException in CheckToken.
			if (token == null || !CheckToken(token))
			{
				throw new BXCsrfTokenValidationException("Provided security token is invalid!");
			}
		}

		/// <summary>
		/// Validates the <see cref="HttpRequest"/> if it is POST request of form data.
		/// </summary>
		/// <exception cref="BXCsrfTokenValidationException">If request contains form data with invalid or missing token.</exception>
		public static void ValidatePost()
		{
			if (HttpContext.Current == null)
			{
				throw new InvalidOperationException("HttpContext is not available");
			}
			HttpRequest request = HttpContext.Current.Request;
			if (request == null)
			{
				throw new InvalidOperationException("HttpRequest is not available");
			}

			// Only POST requests with a urlencoded or multipart form body are validated; any other
			// request returns without a check.
			if (String.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
			{
				if(request.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.InvariantCultureIgnoreCase) ||
				   request.ContentType.StartsWith("multipart/form-data", StringComparison.InvariantCultureIgnoreCase)
				   )
				ValidateTokenFromRequest(request.Form);
			}
		}

		/// <summary>
		/// Validates the token in the current request collection.
		/// </summary>
		/// <exception cref="BXCsrfTokenValidationException">If provided token is invalid.</exception>
		/// <exception cref="InvalidOperationException">If HttpContext is incorrect.</exception>
		public static void ValidateTokenFromRequest()
		{
			if (HttpContext.Current == null)
			{
				throw new InvalidOperationException("HttpContext is not available");
			}
			if (HttpContext.Current.Request == null)
			{
				throw new InvalidOperationException("HttpRequest is not available");
			}
			// The request indexer searches query string, form, cookies and server variables, so
			// the token is accepted from any of them.
			ValidateToken(HttpContext.Current.Request[DefaultName]);
		}

		/// <summary>
		/// Validates the token in the query string collection.
		/// </summary>
		/// <exception cref="BXCsrfTokenValidationException">If provided token is invalid.</exception>
		/// <exception cref="InvalidOperationException">If HttpContext is incorrect.</exception>
		public static void ValidateTokenFromQueryString()
		{
			if (HttpContext.Current == null)
			{
				throw new InvalidOperationException("HttpContext is not available");
			}
			if (HttpContext.Current.Request == null)
			{
				throw new InvalidOperationException("HttpRequest is not available");
			}
			ValidateTokenFromRequest(HttpContext.Current.Request.QueryString);
		}

		/// <summary>
		/// Validates the token in the form data collection.
		/// </summary>
		/// <exception cref="BXCsrfTokenValidationException">If the provided token is invalid.</exception>
		/// <exception cref="InvalidOperationException">If the HttpContext is incorrect.</exception>
		public static void ValidateTokenFromForm()
		{
			if (HttpContext.Current == null)
			{
				throw new InvalidOperationException("HttpContext is not available");
			}
			if (HttpContext.Current.Request == null)
			{
				throw new InvalidOperationException("HttpRequest is not available");
			}
			ValidateTokenFromRequest(HttpContext.Current.Request.Form);
		}

		/// <summary>
		/// Validates the token in the specified request collection.
		/// </summary>
		/// <param name="request">The request collection.</param>
		/// <exception cref="BXCsrfTokenValidationException">If the provided token is invalid.</exception>
		public static void ValidateTokenFromRequest(NameValueCollection request)
		{
			ValidateToken(request[DefaultName]);
		}

		/// <summary>
		/// Checks the provided token against the specified <see cref="NameValueCollection"/>.
		/// </summary>
		/// <param name="request">The request.</param>
		/// <returns><c>true</c> if the token exists in the request and is valid; otherwise, <c>false</c>.</returns>
		public static bool CheckTokenFromRequest(NameValueCollection request)
		{
			string token = request[DefaultName];
			// A missing or empty token returns false here instead of throwing.
			return !String.IsNullOrEmpty(token) && CheckToken(token);
		}

		/// <summary>
		/// Renders an invisible hidden html input tag with the token.
		/// </summary>
		/// <returns>html code</returns>
		public static string RenderAsHiddenField()
		{
			// The literal field name must stay equal to DefaultName or CheckTokenFromRequest will
			// not find it.
			return String.Format(@"<input type=""hidden"" name=""{0}"" value=""{1}"" />",
				HttpUtility.HtmlAttributeEncode("bxValidationToken"),
				HttpUtility.HtmlAttributeEncode(GenerateToken())
			);
		}

		public static void RenderAsHiddenField(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");

			writer.AddAttribute(HtmlTextWriterAttribute.Name, DefaultName);

			writer.AddAttribute(HtmlTextWriterAttribute.Value, GenerateToken());

			writer.RenderBeginTag(HtmlTextWriterTag.Input);
			writer.RenderEndTag();
		}

		/// <summary>
		/// Builds the query string pair containing the token.
		/// </summary>
		/// <returns>url query string part with token.</returns>
		public static string BuildQueryStringPair()
		{
			// The token is hex only and needs no URL encoding; with no session this yields
			// "bxValidationToken=".
			return "bxValidationToken=" + GenerateToken() + "";
		}

		/// <summary>
		/// Sets the token into specified form collection.
		/// </summary>
		/// <param name="collection">The collection.</param>
		public static void SetToken(NameValueCollection collection)
		{
			// Set replaces any values already stored under the token key.
			collection.Set(DefaultName, GenerateToken());
		}
	}
}
