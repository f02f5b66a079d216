namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents a CSS rule filter.
	/// </summary>
	internal interface IBXCssRuleFilter
	{
		/// <summary>
		/// Validates the declaration pair.
		/// </summary>
		/// <param name="rule">Rule to examine.</param>
		/// <returns>True if the rule is acceptable, false otherwsie.</returns>
		bool Process(BXCssRule rule);
	}
}
