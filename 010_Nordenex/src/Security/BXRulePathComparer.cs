using System;
using System.Collections.Generic;

namespace Nordenex.Security
{
	/// <summary>
	/// Orders the location paths of an authorization file: shallower paths first (the folder's own
	/// rules, with the empty key, come before all), then by name ignoring case, so the rules of a
	/// more specific location are applied after the general ones.
	/// </summary>
	public class BXRulePathComparer : IComparer<string>
	{
		public int Compare(string x, string y)
		{
			int result = GetDepth(x).CompareTo(GetDepth(y));
			if (result != 0)
				return result;
			return string.Compare(x, y, StringComparison.InvariantCultureIgnoreCase);
		}

		private static int GetDepth(string path)
		{
			if (string.IsNullOrEmpty(path))
				return 0;
			int depth = 1;
			foreach (char c in path.Trim('/', '\\'))
				if (c == '/' || c == '\\')
					depth++;
			return depth;
		}
	}
}
