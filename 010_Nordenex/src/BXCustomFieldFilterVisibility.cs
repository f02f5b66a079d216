namespace Nordenex
{
	/// <summary>
	/// How a custom field shows in filters. Hidden is the zero default.
	/// </summary>
	public enum BXCustomFieldFilterVisibility
	{
		Hidden = 0,
		CompleteMatch = 1,
		MaskMatch = 2,
		SubstringMatch = 3,
		/// <summary>
		/// Shown in the collapsed (short) form of the filter.
		/// </summary>
		ShowInCollapsedForm = 4
	}
}
