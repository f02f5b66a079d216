namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents simple tag ignorer.
	/// </summary>
	public class BXEmailSimpleTagsProcessor : BXBBCodeTagProcessor
	{
		/// <summary>
		/// Skips closing tags.
		/// </summary>
		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
		}

		/// <summary>
		/// Accepts any tag.
		/// </summary>
		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening)
		{
			return true;
		}

		/// <summary>
		/// Opens inline mode with no option parameter.
		/// </summary>
		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option)
		{
			return BXBBCodeContentMode.PassthroughInline;
		}

		/// <summary>
		/// Produces new processor instance.
		/// </summary>
		public override BXBBCodeTagProcessor Produce()
		{
			return new BXEmailSimpleTagsProcessor();
		}
	}
}
