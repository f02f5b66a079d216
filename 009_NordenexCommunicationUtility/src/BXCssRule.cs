namespace Nordenex.CommunicationUtility
{
	using System.Collections.Generic;


	/// <summary>
	/// This class represents a CSS rule and value tuple.
	/// </summary>
	internal class BXCssRule
	{
		/// <summary>
		/// Name of CSS Rule.
		/// </summary>
		public string Name;

		/// <summary>
		/// Value assigned to CSS Rule.
		/// </summary>
		public List<BXCssRuleTerm> Terms;
	}
}
