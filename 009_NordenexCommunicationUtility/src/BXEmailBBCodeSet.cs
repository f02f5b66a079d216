/*
 * For each tag name the standard set reports, registers an email processor that renders plain
 * text: quote and code become framed blocks headed by a localized title, while list, img and url
 * get their own text formatters.
 */
using System.Web;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents an email BBcode parser.
	/// </summary>
	public class BXEmailBBCodeSet : BXStandardBBCodeSet
	{
		/// <summary>
		/// Creates parser.
		/// </summary>
		public BXEmailBBCodeSet()
			: base()
		{
			foreach(string tagName in this.GetTagNames())
			{
				switch (tagName)
				{
				case "quote":
					this.AddProcessor(tagName, new BXEmailBlockTagProcessor(BXCommunicationUtilityModule.GetMessage("BBCode", "Header.Quote", true)));
					break;
				case "code":
					this.AddProcessor(tagName, new BXEmailBlockTagProcessor(BXCommunicationUtilityModule.GetMessage("BBCode", "Header.Code", true)));
					break;
				case "list":
					this.AddProcessor(tagName, new BXEmailListTagProcessor());
					break;
				case "img":
					this.AddProcessor(tagName, new BXForumEmailImageTagProcessor());
					break;
				case "url":
					this.AddProcessor(tagName, new BXEmailUrlTagProcessor());
					break;
				default:
					// Any other tag keeps only its content, because BXEmailSimpleTagsProcessor
					// opens PassthroughInline and writes nothing on Close.
					this.AddProcessor(tagName, new BXEmailSimpleTagsProcessor());
					break;
				}
			}
			// Registered after the loop; this processor accepts only video and audio, writing
			// "(label: content)".
			this.AddProcessor("video", new BXEmailMediaTagsProcessor());
			this.AddProcessor("audio", new BXEmailMediaTagsProcessor());
		}
	}
}
