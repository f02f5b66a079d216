/*
 * A list of search results, created empty or filled from an existing sequence.
 */
using System.Collections.Generic;

namespace Nordenex.Search
{
	public class BXSearchResultCollection : List<BXSearchResult>
	{
		public BXSearchResultCollection()
		{
		}

		public BXSearchResultCollection(IEnumerable<BXSearchResult> items)
			: base(items)
		{
		}
	}
}
