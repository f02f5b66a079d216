/*
 * Turns an audio BBCode tag into HTML that embeds the media handler page in an iframe. Open stores
 * the trimmed tag option as a description and asks for Special content mode. Close then takes the
 * raw text between the tags as the media URL and hands it to MakeHtml, which writes to the shared
 * TagWriter. Produce returns a new processor with the same tag name and class, so no description
 * is carried over.
 */
namespace Nordenex.CommunicationUtility
{
	using System;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Web;

	public class BXBBCodeAudioTagProcessor : BXBBCodeTagProcessor
	{
		private static readonly Regex youtubeRx = new Regex("^(?:http://)?(?:www\\.)?youtube\\.com/", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		private string tagName;
		private string cssClass;
		private string description;

		public BXBBCodeAudioTagProcessor(string tagName, string cssClass)
		{
			// Lowered because AcceptsTag compares it with a name the caller has already lowered.
			this.tagName = tagName.ToLowerInvariant();
			this.cssClass = cssClass;
		}

		#region Overrides of BXBBCodeTagProcessor

		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening)
		{
			return tagNameLowerCase == this.tagName;
		}

		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option)
		{
			// Kept for the following Close; with no option it is null and no description span is
			// written.
			this.description = option != null ? option.Trim() : null;
			return BXBBCodeContentMode.Special;
		}

		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
			MakeHtml(TagWriter.Writer, content.Substring(start, length), this.cssClass, this.description);
		}

		public override BXBBCodeTagProcessor Produce()
		{
			return new BXBBCodeAudioTagProcessor(this.tagName, this.cssClass);
		}
		#endregion

		public static void MakeHtml(TextWriter writer, string url, string cssClass, string description)
		{
			// An empty tag body writes nothing, not even the wrapper div.
			if (string.IsNullOrEmpty(url)) return;
			int height = youtubeRx.IsMatch(url) ? 30 : 24;

			// The body is URL-encoded into the handler's query string: a youtube.com link ends in
			// "&width=300&height=30&nofullscreen=&audioOnly=audioOnly", any other link has
			// height=24.
			url =
				VirtualPathUtility.ToAbsolute("~/nordenex/handlers/CommunicationUtility/InsertMedia.ashx") +
				"?url=" + HttpUtility.UrlEncode(url ?? "") +
				"&width=300&height=" + height.ToString() + "&nofullscreen=&audioOnly=audioOnly";

			// {0} is the attribute-encoded handler URL, {1} the optional description with long
			// words broken by BXWordBreakingProcessor, {2} the optional class attribute; null
			// arguments format as empty text.
			writer.Write(
				"<div{2}>\r\n{1}\r\n" +
				"<iframe src=\"{0}\" frameborder=\"0\" scrolling=\"no\" style=\"border: 0px none;width:300px;height: 24px;\" ></iframe>\r\n" +
				"</div>",
				HttpUtility.HtmlAttributeEncode(url),
				string.IsNullOrEmpty(description) ? null : "<span>" + BXWordBreakingProcessor.Break(description, 15, true) + "</span><br/>",
				string.IsNullOrEmpty(cssClass) ? null : " class=\"" + HttpUtility.HtmlAttributeEncode(cssClass) + "\""
			);
		}
	}
}
