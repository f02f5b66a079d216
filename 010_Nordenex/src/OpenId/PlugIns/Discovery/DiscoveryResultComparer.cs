using System;
using System.Collections.Generic;

namespace Nordenex.OpenId.PlugIns.Discovery
{
	/// <summary>
	/// Comparer for use in sorting DiscoveryResult objects
	/// </summary>
	class DiscoveryResultComparer : IComparer<DiscoveryResult>
	{
		public int Compare(DiscoveryResult x, DiscoveryResult y)
		{
			// Sorts ascending, so lower Priority values come first. Null arguments are not
			// handled.
			return x.Priority.CompareTo(y.Priority);
		}
	}
}
