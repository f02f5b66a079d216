namespace Nordenex.CommunicationUtility
{
	using System;
	using System.Text.RegularExpressions;
	using System.IO;
	using System.Web;

	#region BXTextCommentProcessor
	/// <summary>
	/// Используется для преобразования текстовых комментариев в HTML
	/// </summary>
	public class BXTextUrlProcessor : BXMessageProcessor
	{
		#region "Private" data

		/// <summary>
		/// Используется для поиска URI в комментариях
		/// </summary>
		private static readonly Regex UrlRegex = new Regex(
			@"(http|https|news|ftp|aim|mailto)://[a-z0-9\-._:@][^""{'\[\s]*(?<![.,!?])",
			RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// Holds <see cref="ParentUrl" /> value.
		/// </summary>
		private Uri parentUrl = null;

		#endregion

		/// <summary>
		/// Gets or sets a value indicating the base URI used to create absolute URIs in processed text.
		/// </summary>
		/// <value>The base URI used to create absolute URIs in processed text.</value>
		public Uri ParentUrl
		{
			get
			{
				return parentUrl;
			}
			set
			{
				parentUrl = value;
			}
		}


		/// <summary>
		/// Производит выделение URI из входного потока, добавляя к ним ссылки и стили.
		/// </summary>
		/// <param name="input">Входной поток.</param>
		/// <param name="start">Смещение начального символа.</param>
		/// <param name="length">Длина входного потока.</param>
		/// <param name="writer">Выходной поток, в который будет записан результат.</param>
		/// <param name="attributes">Аттрибуты.</param>
		protected override void DoProcess(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			object oValue;
			// Setting "Nordenex.ProcessTextUrls" to false copies the segment through unchanged, so
			// no links are produced.
			if (attributes != null
				&& attributes.TryGetValue("Nordenex.ProcessTextUrls", out oValue)
				&& object.Equals(oValue, false))
			{
				Transfer(input, start, length, writer, attributes);
				return;
			}

			int end = start + length;
			int curOffset = start;

			// The search stays inside [start, start + length), so the text outside the segment is
			// neither scanned nor written.
			Match match = UrlRegex.Match(input, start, length);
			while (match.Success)
			{
				//Send filler characters to output
				if (curOffset < match.Index)
				{
					Transfer(input, curOffset, match.Index - curOffset, writer);
				}

				//Display of big URIs shortened
				string uriDisplay = match.Value;
				// Long addresses are shortened only for display. A 70-character match shows
				// scheme, 30 characters, "..." and the last 10 characters, while the href keeps
				// the full text.
				if (uriDisplay.Length > 55)
				{
					string scheme = match.Groups[1].Value + "://";
					uriDisplay = scheme + uriDisplay.Substring(scheme.Length, 30) + "..." + uriDisplay.Substring(uriDisplay.Length - 10, 10);
				}


				string uriHref = match.Value;

				// Resolve against the parent URI
				Uri curUri;
				// A relative or unparsable value keeps its matched text. Only a successful
				// resolution against ParentUrl replaces it.
				if (parentUrl != null && Uri.TryCreate(parentUrl, uriHref, out curUri))
				{
					uriHref = curUri.ToString();
				}

				// The href is attribute-encoded and the display text is HTML-encoded. The noindex
				// markers and rel="nofollow" keep crawlers from following or indexing user links.
				writer.Write("<!--noindex--><a href=\"");
				HttpUtility.HtmlAttributeEncode(uriHref, writer);
				writer.Write("\" rel=\"nofollow\">");
				HttpUtility.HtmlEncode(uriDisplay, writer);
				writer.Write("</a><!--/noindex-->");

				// This offset marks where the next run of plain text starts. Everything after the
				// last match goes out as the tail.
				curOffset = match.Index + match.Length;
				match = match.NextMatch();
			}

			//Send tail characters to output
			if (curOffset < end)
			{
				Transfer(input, curOffset, end - curOffset, writer);
			}
		}
	}
	#endregion
}
