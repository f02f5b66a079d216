using System;
using System.Web;
using System.Text.RegularExpressions;
using Nordenex.Services.Text;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents a processor to insert URLS.
	/// </summary>
	public class BXBBCodeUrlTagProcessor : BXBBCodeTagProcessor
	{
		private static readonly char[] quotes = new char[] { '"', '\'' };

		private string tagName;
		private string text;
		private string url;
		private Uri parentUrl;
		private IBXBBCodeTagFilter filter;

		/// <summary>
		/// Creates new BXBBCodeUrlTagProcessor instance.
		/// </summary>
		/// <param name="tagName">Target tag name.</param>
		/// <param name="filter">Content filter and processor.</param>
		public BXBBCodeUrlTagProcessor(string tagName, IBXBBCodeTagFilter filter)
			: base()
		{
			this.tagName = tagName.ToLowerInvariant();
			this.filter = filter;
		}

		/// <summary>
		/// Parent absolute Uri for conversion to absolute links.
		/// </summary>
		public Uri ParentUrl
		{
			get
			{
				return this.parentUrl;
			}
			set
			{
				this.parentUrl = value;
			}
		}

		/// <summary>
		/// Gets true if the tag name matches.
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="opening"></param>
		/// <returns></returns>
		public override bool AcceptsTag(string tagName, string option, bool opening)
		{
			return tagName == this.tagName;
		}

		/// <summary>
		/// Gets Special with link.
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="level"></param>
		/// <param name="option"></param>
		/// <returns></returns>
		public override BXBBCodeContentMode Open(string tagName, int level, string option)
		{
			this.url = option;
			return BXBBCodeContentMode.Special;
		}

		/// <summary>
		/// Outputs replaced link.
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="level"></param>
		/// <param name="content"></param>
		/// <param name="start"></param>
		/// <param name="length"></param>
		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
			// When the tag name is null and there is no url, the text is written back raw with a
			// "[tag]" prefix and no link.
			if (tagNameLowerCase == null && this.url == null)
			{
				this.Transfer("[" + this.tagName + "]");
				this.Transfer(content, start, length);
				return;
			}
			BXStringUtility.TrimIndex(content, ref start, ref length);
			// Without an option, the trimmed content is used as the target.
			this.url = this.url ?? content.Substring(start, length);
			// Removes "javascript:" and "vbscript:" schemes in any case, even with whitespace
			// before the colon.
			this.url = Regex.Replace(this.url, @"(javascript|vbscript)\s*:", "", RegexOptions.IgnoreCase);
			if (!this.url.StartsWith("/"))
			{
				if ((!this.url.StartsWith("#") || !Regex.IsMatch(this.url, @"#[a-z0-9_\-]+", RegexOptions.IgnoreCase))
					&& !Regex.IsMatch(this.url, @"^((http|news|https|ftp|aim)\:\/\/|mailto\:)", RegexOptions.IgnoreCase)
					)
				{
					this.url = "http://" + this.url;
				}
			}
			Uri uri;
			// With a parent URL set, a relative target is resolved against it to an absolute link.
			if (this.parentUrl != null && Uri.TryCreate(this.parentUrl, this.url, out uri))
			{
				this.url = uri.ToString();
			}
			this.TagWriter.Writer.Write("<!--noindex--><a href=\"");
			HttpUtility.HtmlAttributeEncode(this.url, this.TagWriter.Writer);
			this.TagWriter.Writer.Write("\" rel=\"nofollow\">");
			Match m;
			// Long link text that starts with a scheme is shortened. Example: for 60 characters
			// the result is the scheme, the next 30 characters, "..." and the last 10 characters.
			if (length > 55 && (m = new Regex("^(http|ftp|https|news)://", RegexOptions.IgnoreCase).Match(content, start, length)).Success)
			{
				string s = content.Substring(start, length);
				string p = m.Groups[1].Value + "://";
				s = p + s.Substring(p.Length, 30) + "..." + s.Substring(s.Length - 10, 10);
				HttpUtility.HtmlEncode(s, this.TagWriter.Writer);
			}
			else
			{
				// Automatic URL linking is turned off inside the anchor text so that no anchor is
				// written inside another anchor.
				object disposableAttribute = this.TagWriter.ProcessorAttributes.Override();
				this.TagWriter.ProcessorAttributes["Nordenex.ProcessTextUrls"] = false;
				this.TagWriter.Process(content, start, length, this.filter);
				this.TagWriter.ProcessorAttributes.Cancel(disposableAttribute);
			}
			this.TagWriter.Writer.Write("</a><!--/noindex-->");
		}

		/// <summary>
		/// Produces new tag processor instance.
		/// </summary>
		/// <returns>Processor object.</returns>
		public override BXBBCodeTagProcessor Produce()
		{
			return new BXBBCodeUrlTagProcessor(tagName, filter)
			{
				text = text,
				url = url,
				parentUrl = parentUrl
			};
		}
	}
}
