namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents a link formatter.
	/// </summary>
	public class BXEmailUrlTagProcessor : BXBBCodeTagProcessor
	{
		/// <summary>
		/// Holds the option from the last Open; each parsed tag gets its own instance through
		/// Produce, so the value is not shared.
		/// </summary>
		private string url;

		/// <summary>
		/// Gets PassthroughBlock with URL option.
		/// </summary>
		/// <param name="tagNameLowerCase"></param>
		/// <param name="level"></param>
		/// <param name="option"></param>
		/// <returns></returns>
		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option)
		{
			url = option;
			return BXBBCodeContentMode.PassthroughBlock;
		}

		/// <summary>
		/// Generates " (URL)" if the URL was given as the tag option.
		/// </summary>
		/// <param name="tagNameLowerCase"></param>
		/// <param name="level"></param>
		/// <param name="content"></param>
		/// <param name="start"></param>
		/// <param name="length"></param>
		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
			if (!string.IsNullOrEmpty(url))
			{
				TagWriter.Writer.Write(" ({0})", url);
			}
		}

		/// <summary>
		/// Creates new BXEmailUrlTagProcessor.
		/// </summary>
		/// <returns></returns>
		public override BXBBCodeTagProcessor Produce()
		{
			return new BXEmailUrlTagProcessor();
		}
	}
}
