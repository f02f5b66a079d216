namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents a block tag processing to insert horizontal lines and a header.
	/// </summary>
	public class BXEmailBlockTagProcessor : BXBBCodeTagProcessor
	{
		private string title;
		private string blockTitle;

		/// <summary>
		/// Creates a new processor.
		/// </summary>
		/// <param name="blockTitle">Header title.</param>
		public BXEmailBlockTagProcessor(string blockTitle)
			: base()
		{
			// The raw title is kept so that Produce can rebuild the instance without padding the
			// spaces a second time.
			this.title = blockTitle;
			this.blockTitle = blockTitle;
			// When there is no title, the header line is made of equals signs only, with no spaced
			// gap.
			if (!string.IsNullOrEmpty(blockTitle))
			{
				this.blockTitle = " " + this.blockTitle + " ";
			}
		}

		/// <summary>
		/// Generates title header. Gets PassthroughBlock;
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="level"></param>
		/// <param name="option"></param>
		/// <returns></returns>
		public override BXBBCodeContentMode Open(string tagName, int level, string option)
		{
			// The leading newline starts the block on its own line, and the ">" prefix marks it
			// the way quoted text is marked in e-mail.
			TagWriter.Writer.Write("\n>==================" + blockTitle + "===================\n");
			return BXBBCodeContentMode.PassthroughBlock;
		}

		/// <summary>
		/// Generates horizontal delimiter.
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="level"></param>
		/// <param name="content"></param>
		/// <param name="start"></param>
		/// <param name="length"></param>
		public override void Close(string tagName, int level, string content, int start, int length)
		{
			TagWriter.Writer.Write("\n>============================================\n");
		}

		/// <summary>
		/// Creates new BXEmailBlockTagProcessor instance.
		/// </summary>
		/// <returns></returns>
		public override BXBBCodeTagProcessor Produce()
		{
			return new BXEmailBlockTagProcessor(title);
		}
	}
}
