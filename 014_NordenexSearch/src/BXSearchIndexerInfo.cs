/*
 * Pairs an indexer id with its options bag; the constructor stores both as given and getter-only
 * properties expose them.
 */
using Nordenex.DataTypes;

namespace Nordenex.Search
{
	public class BXSearchIndexerInfo
	{
		private string id;
		private BXParamsBag<object> options;

		public string Id
		{
			get
			{
				return id;
			}
		}

		public BXParamsBag<object> Options
		{
			get
			{
				return options;
			}
		}

		public BXSearchIndexerInfo(string id, BXParamsBag<object> options)
		{
			this.id = id;
			this.options = options;
		}
	}
}
