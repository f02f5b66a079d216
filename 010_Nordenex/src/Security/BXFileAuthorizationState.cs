/*
 * Maps virtual paths, in path-comparer order, to per-operation maps from role id to allow flag.
 */
using System.Collections.Generic;
using Nordenex.DataTypes;
using Nordenex.IO;

namespace Nordenex.Security
{
	public class BXFileAuthorizationState : SortedDictionary<string, BXParamsBag<Dictionary<int, bool>>>
	{
		public BXFileAuthorizationState() : base(BXPathComparer.Instance) {}
	}
}
