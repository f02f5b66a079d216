using System;

namespace Nordenex.Security
{
	/// <summary>
	/// A local right of a file: the operation type and whether it is allowed or denied.
	/// </summary>
	public class BXRulePair
	{
		public BXRulePair(string type, bool allow)
		{
		}
	}
}
