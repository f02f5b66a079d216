namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// This is a list of BBCode content handling modes for a tag.
	/// </summary>
	public enum BXBBCodeContentMode
	{
		/// <summary>
		/// Tag is non-containing.
		/// </summary>
		Single = 0,

		/// <summary>
		/// Tag content may contain other BBCode tags. These sub-tags will be removed, but the tag itself will remain.
		/// </summary>
		/// <remarks>
		/// Tag must be block level.
		/// </remarks>
		PassthroughBlock = 1,

		/// <summary>
		/// Tag content may contain other BBCode tags. These sub-tags will be removed, but the tag itself will remain.
		/// </summary>
		/// <remarks>
		/// Tag must be inline level.
		/// </remarks>
		PassthroughInline = 2,

		/// <summary>
		/// Content does not behave in a manner described by other modes.
		/// </summary>
		Special = 3
	}
}
