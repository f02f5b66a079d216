using System;
using System.Collections.Generic;

namespace Nordenex.DataTypes
{
	/// <summary>
	/// Compares keys under the invariant culture, ignoring case, so "Name" and "name" are one key.
	/// </summary>
	[Serializable]
	public class BXInvariantComparer : IEqualityComparer<string>
	{
		public bool Equals(string x, string y)
		{
			return string.Equals(x, y, StringComparison.InvariantCultureIgnoreCase);
		}

		public int GetHashCode(string obj)
		{
			return obj == null ? 0 : StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj);
		}
	}
}
