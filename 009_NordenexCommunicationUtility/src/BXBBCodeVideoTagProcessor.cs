/*
 * Turns a video BBCode tag into an iframe that loads the media handler page with the tag body as
 * its URL. Open reads an optional "WIDTHxHEIGHT" option into the width and height fields. Close
 * passes the raw body and those sizes to MakeHtml, which writes to the shared TagWriter. Produce
 * makes a fresh processor with the same tag name and class and zero sizes.
 */
namespace Nordenex.CommunicationUtility
{
	using System;
	using System.IO;
	using System.Web;

	public class BXBBCodeVideoTagProcessor : BXBBCodeTagProcessor
	{
		private string tagName, cssClass;
		private int width, height;

		public BXBBCodeVideoTagProcessor(string tagName, string cssClass)
		{
			this.tagName = tagName.ToLowerInvariant();
			this.cssClass = cssClass;
		}

		#region BXBBCodeTagProcessor

		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening)
		{
			return tagNameLowerCase == tagName;
		}

		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option)
		{
			// " 640 X 480 " gives width 640 and height 480; "640" or "640x" gives height 0, and a
			// part that is missing, not an integer or negative becomes 0. Without an option both
			// fields keep their earlier values, 0 on a new instance.
			if (!string.IsNullOrEmpty(option))
			{
				option = option.Trim().ToLowerInvariant();
				int i = option.IndexOf('x');
				string w = i == -1 ? option : option.Remove(i).Trim();
				string h = i == -1 || (i + 1) >= option.Length ? null : option.Substring(i + 1).Trim();

				if (string.IsNullOrEmpty(w) || !int.TryParse(w, out width) || width < 0)
					width = 0;
				if (string.IsNullOrEmpty(h) || !int.TryParse(h, out height) || height < 0)
					height = 0;
			}

			return BXBBCodeContentMode.Special;
		}

		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
			MakeHtml(TagWriter.Writer, content.Substring(start, length), cssClass, width, height);
		}

		public static void MakeHtml(TextWriter writer, string url, string cssClass, int width, int height)
		{
			// Unlike the audio tag, an empty body still writes the markup, with an empty url
			// parameter.
			url =
				VirtualPathUtility.ToAbsolute("~/nordenex/handlers/CommunicationUtility/InsertMedia.ashx") +
				"?url=" + HttpUtility.UrlEncode(url ?? "");
			// A size of 0 is left out of both the query string and the style, e.g. width 640 and
			// height 0 add only "&width=640" and "width: 640px;".
			string style = null;

			if (width > 0)
			{
				url += "&width=" + width;
				style += "width: " + width + "px;";
			}
			if (height > 0)
			{
				url += "&height=" + height;
				style += "height: " + height + "px;";
			}

			// The style follows the border rule inside the iframe's style attribute; a null style
			// or class formats as empty text.
			writer.Write(
				"<div{2}>" +
				"<iframe src=\"{0}\" frameborder=\"0\" scrolling=\"no\" style=\"border: 0px none;{1}\" ></iframe>" +
				"</div>",
				HttpUtility.HtmlAttributeEncode(url),
				style,
				string.IsNullOrEmpty(cssClass) ? null : " class=\"" + HttpUtility.HtmlAttributeEncode(cssClass) + "\""
			);
		}

		public override BXBBCodeTagProcessor Produce()
		{
			return new BXBBCodeVideoTagProcessor(tagName, cssClass);
		}

		#endregion
	}
}
