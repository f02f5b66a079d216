/*
 * Renders the confirmation page for a request with suspected intrusions. An HTML template read
 * from an embedded resource is split once into literal text and <%$ key : value %> placeholders.
 * Each render copies the literals and fills the placeholders with localized text, a theme path,
 * the list of intrusions, or a form that resubmits the request. The parsed template is shared by
 * all instances through a weak reference, so it may be collected between requests and rebuilt on
 * demand.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Text.RegularExpressions;

using Nordenex.UI;

namespace Nordenex.Security
{
	// I'm using "inheritance" to have full access to HttpContext properties,
	// there's no need to duplicate magic by subclassing Handler from IHttpHandler.
	internal class BXSecurityRequestConfirmationHandler : Page
	{
		BXSecurityFilterDataInternal data;

		public BXSecurityRequestConfirmationHandler(BXSecurityFilterDataInternal data)
		{
			this.data = data;
		}

		/// <summary>
		/// Double-checked: Target is read again under the lock because another thread may have
		/// built the template in the meantime. The local t keeps the template alive while it is in
		/// use.
		/// </summary>
		OutputTemplate GetTemplate()
		{
			OutputTemplate t = (OutputTemplate)templateReference.Target;

			if (t != null)
				return t;

			lock (gate)
			{
				t = (OutputTemplate)templateReference.Target;

				if (t != null)
					return t;

				t = new OutputTemplate();

				templateReference.Target = t;
			}

			return t;
		}

		protected override void Render(HtmlTextWriter writer)
		{
			GetTemplate().WriteOutput(data, writer, Request);
		}

		class OutputTemplate
		{
			struct Segment
			{
				public int Start;
				public int Stop;
				public string Key;
				public string Value;
			}

			/// <summary>
			/// Placeholder spans in template order, which WriteOutput relies on to copy the
			/// literals between them.
			/// </summary>
			List<Segment> segments = new List<Segment>();
			string template;

			public OutputTemplate()
			{
				using (StreamReader reader = new StreamReader(
					Assembly.GetExecutingAssembly().GetManifestResourceStream("Nordenex.Security.confirmation.html"),
					Encoding.UTF8))
				{
					template = reader.ReadToEnd();
				}

				// A lazy match, so "<%$ loc : Button.Back %>" gives Key "loc" and Value
				// "Button.Back" without trailing spaces; keys are lowercased for the switch below.
				for (Match m = Regex.Match(template, @"<%\$ *([a-z]+) *: *(.+?) *%>", RegexOptions.IgnoreCase); m.Success; m = m.NextMatch())
				{
					segments.Add(new Segment()
					{
						Start = m.Index,
						Stop = m.Index + m.Length,
						Key = m.Groups[1].Value.ToLowerInvariant(),
						Value = m.Groups[2].Value,
					});
				}
			}

			public void WriteOutput(BXSecurityFilterDataInternal data, HtmlTextWriter writer, HttpRequest request)
			{
				int position = 0;

				foreach (Segment s in segments)
				{
					if (position < s.Start)
						writer.Write(template.Substring(position, s.Start - position));

					// The placeholder text itself is never written, so an unknown key or block
					// name renders nothing.
					position = s.Stop;

					switch (s.Key)
					{
						case "loc":
							// Localized text is written raw, so it may contain markup.
							writer.Write(BXSecurityModule.GetMessageRaw("Confirmation", s.Value));
							break;

						case "admintheme":
							writer.WriteEncodedText(BXThemeHelper.AddAbsoluteThemePathAndVersion(s.Value));
							break;

						case "block":
							switch (s.Value.ToLowerInvariant())
							{
								case "intrusions":
									RenderIntrusions(data, writer);
									break;

								case "form":
									// The form block repeats the request so it can be confirmed:
									// POST data becomes hidden fields and a query string becomes a
									// link.
									if (String.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
										RenderPostForm(writer, request.Form);
									else
										RenderGetForm(writer, request.QueryString);
									break;
							}
							break;
					}
				}

				if (position < template.Length)
					writer.Write(template.Substring(position));
			}

			/// <summary>
			/// Rebuilds the query string as a Continue link, with one pair per value of a
			/// multi-valued key, the old CSRF token dropped and a fresh token pair appended. Pairs
			/// are URL-encoded and then HTML-encoded for the attribute. A null key gives just the
			/// value, and an empty key gives "=value".
			/// </summary>
			void RenderGetForm(HtmlTextWriter writer, NameValueCollection query)
			{
				writer.Write("<a href=\"?");
				bool first = true;

				for (int i = 0; i < query.Count; i++)
				{
					string key = query.GetKey(i);

					// The token will be added below as any other field, with overriden value.
					if (String.Equals(key, BXCsrfToken.TokenKey, StringComparison.OrdinalIgnoreCase))
						continue;

					foreach (string v in query.GetValues(i))
					{
						if (first)
							first = false;
						else
							writer.Write('&');

						if (!String.IsNullOrEmpty(key))
							writer.WriteEncodedText(HttpUtility.UrlEncode(key));

						if (key != null)
							writer.Write('=');

						if (!String.IsNullOrEmpty(v))
							writer.WriteEncodedText(HttpUtility.UrlEncode(v));
					}
				}

				if (!first)
					writer.Write('&');

				writer.WriteEncodedText(BXCsrfToken.BuildQueryStringPair());
				writer.Write("\">");

				writer.Write(BXSecurityModule.GetMessageRaw("Confirmation", "Button.Continue"));
				writer.Write("</a>&nbsp;&nbsp;&nbsp;");
				writer.Write("<a href=\"javascript:history.go(-1);\">");
				writer.Write(BXSecurityModule.GetMessageRaw("Confirmation", "Button.Back"));
				writer.WriteLine("</a>");
			}

			/// <summary>
			/// Emits a fresh CSRF token field first, then one HTML-encoded hidden input per value
			/// of every other form field.
			/// </summary>
			void RenderPostForm(HtmlTextWriter writer, NameValueCollection form)
			{
				writer.WriteLine("<form method=\"POST\">");

				BXCsrfToken.RenderAsHiddenField(writer);

				for (int i = 0; i < form.Count; i++)
				{
					string key = form.GetKey(i);

					// The token will be added by the token writer as any other field, with the fresh value.
					if (String.Equals(key, BXCsrfToken.TokenKey, StringComparison.OrdinalIgnoreCase))
						continue;

					foreach (string iv in form.GetValues(i))
					{
						writer.WriteLine(
							"<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />",
							HttpUtility.HtmlEncode(key ?? ""),
							HttpUtility.HtmlEncode(iv ?? ""));
					}
				}

				writer.Write(
					"<input type=\"submit\" value=\"{0}\" />",
					BXSecurityModule.GetMessageRaw("Confirmation", "Button.Continue"));

				writer.Write("&nbsp;&nbsp;&nbsp;");

				writer.WriteLine(
					"<input type=\"button\" value=\"{0}\" onclick=\"javascript:history.go(-1);\" />",
					BXSecurityModule.GetMessageRaw("Confirmation", "Button.Back"));

				writer.WriteLine("</form>");
			}

			/// <summary>
			/// Lists the query, form, cookie and file-name intrusion collections in that order,
			/// skipping null or empty ones. Each becomes a titled table with one HTML-encoded row
			/// per value.
			/// </summary>
			void RenderIntrusions(BXSecurityFilterDataInternal data, HtmlTextWriter writer)
			{
				writer.Write("<ul>");

				foreach (var s in new[]
				{
					new
					{
						Title = "Title.Query",
						Intrusions = data.GetIntrusions,
					},
					new
					{
						Title = "Title.Form",
						Intrusions = data.PostIntrusions,
					},
					new
					{
						Title = "Title.Cookies",
						Intrusions = data.CookieIntrusions,
					},
					new
					{
						Title = "Title.FileNames",
						Intrusions = data.FileIntrusions,
					},
				})
				{
					if (s.Intrusions != null && s.Intrusions.Count != 0)
					{
						writer.Write(@"<li>
{0}<br/>
<table cellpadding=""0"" cellspacing=""0"" witdh=""100%"">
	<tr>
		<td class=""head"" align=""center"">{1}</td>
		<td class=""head"" align=""center"">{2}</td>
	</tr>
",
							BXSecurityModule.GetMessageRaw("Confirmation", s.Title),
							BXSecurityModule.GetMessageRaw("Confirmation", "Column.Variable"),
							BXSecurityModule.GetMessageRaw("Confirmation", "Column.Data"));

						for (int i = 0; i < s.Intrusions.Count; i++)
						{
							foreach (string v in s.Intrusions.GetValues(i))
							{
								writer.Write(@"
	<tr valign=""top"">
		<td>{0}</td>
		<td>{1}</td>
	</tr>
",
									HttpUtility.HtmlEncode(s.Intrusions.GetKey(i) ?? ""),
									HttpUtility.HtmlEncode(v ?? ""));
							}
						}

						writer.Write("</table>\r\n</li>");
					}
				}

				writer.Write("</ul>");
			}
		}

		static readonly object gate = new object();
		/// <summary>
		/// Holds the parsed template weakly; see GetTemplate.
		/// </summary>
		static WeakReference templateReference = new WeakReference(null);
	}
}
