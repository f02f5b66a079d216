namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents [video], [audio] tags stripper.
	/// </summary>
	public class BXEmailMediaTagsProcessor : BXBBCodeTagProcessor
	{
		/// <summary>
		/// Gets Special
		/// </summary>
		/// <param name="tagNameLowerCase"></param>
		/// <param name="level"></param>
		/// <param name="option"></param>
		/// <returns></returns>
		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option)
		{
			return BXBBCodeContentMode.Special;
		}

		/// <summary>
		/// Gets true for [video] and [audio] tags.
		/// </summary>
		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening)
		{
			return tagNameLowerCase == "video"
				|| tagNameLowerCase == "audio";
		}

		/// <summary>
		/// Generates ([media]: url).
		/// </summary>
		/// <param name="tagNameLowerCase"></param>
		/// <param name="level"></param>
		/// <param name="content"></param>
		/// <param name="start"></param>
		/// <param name="length"></param>
		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
			TagWriter.Writer.Write("({0}: {1})", BXCommunicationUtilityModule.GetMessage("BBCode", "Media." + tagNameLowerCase + ".Text", true), content.Substring(start, length));
		}

		/// <summary>
		/// Creates new BXEmailMediaTagsProcessor instance.
		/// </summary>
		/// <returns></returns>
		public override BXBBCodeTagProcessor Produce()
		{
			return new BXEmailMediaTagsProcessor();
		}
	}
}
