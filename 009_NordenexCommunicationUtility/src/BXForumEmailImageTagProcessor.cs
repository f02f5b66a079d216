namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents a tag converter to show an image tag as "(Image: url)".
	/// </summary>
	public class BXForumEmailImageTagProcessor : BXBBCodeTagProcessor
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
		/// Generates ([image]: url).
		/// </summary>
		/// <param name="tagNameLowerCase"></param>
		/// <param name="level"></param>
		/// <param name="content"></param>
		/// <param name="start"></param>
		/// <param name="length"></param>
		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
			TagWriter.Writer.Write("({0}: {1})", BXCommunicationUtilityModule.GetMessage("BBCode", "Image.Text", true), content.Substring(start, length));
		}

		/// <summary>
		/// Creates new BXForumEmailImageTagProcessor instance.
		/// </summary>
		/// <returns></returns>
		public override BXBBCodeTagProcessor Produce()
		{
			return new BXForumEmailImageTagProcessor();
		}
	}
}
