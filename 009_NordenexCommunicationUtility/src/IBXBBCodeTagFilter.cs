namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Provides interface that defines criterias for filtering BBCode tags.
	/// </summary>
	public interface IBXBBCodeTagFilter
	{
		/// <summary>
		/// Checks whether the tag should be processed further.
		/// </summary>
		/// <param name="tagNameLowerCase">Tag name, should be lower-cased.</param>
		/// <returns>True if the tag should be further processed as a BBCode tag, false otherwise.</returns>
		bool CheckTag(string tagNameLowerCase);
	}
}
