/*
 * Looks up info blocks by id for element indexing, querying once per id and keeping each result,
 * including null for a missing block, so later calls skip the query; it also carries a stem cache
 * object given at construction.
 */
using System;
using System.Collections.Generic;
using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	internal class BXIBlockElementIndexingCache
	{
		#region Instance constructing

		private object stemCache;

		private Dictionary<int, BXIBlock> _blocks;

		public object StemCache
		{
			get
			{
				return stemCache;
			}
		}

		private Dictionary<int, BXIBlock> BlocksInternal
		{
			get
			{
				return _blocks ?? (_blocks = new Dictionary<int, BXIBlock>());
			}
		}

		public BXIBlockElementIndexingCache(object stemCache)
		{
			this.stemCache = stemCache;
		}

		#endregion

		public BXIBlock GetBlock(int id)
		{
			if (id <= 0)
				throw new ArgumentException("Is not defined!", "id");

			BXIBlock block;

			// A stored null also counts as found, so missing ids are not queried again.
			if (this.BlocksInternal.TryGetValue(id, out block))
				return block;

			var filter = new BXFilter
			(
				new BXFilterItem(
					BXIBlock.Fields.ID,
					BXSqlFilterOperators.Equal,
					id)
			);

			// Paging from offset zero with size one returns at most one block.
			var blocks = BXIBlock.GetList
			(
				filter,
				null,
				new BXSelect(BXSelectFieldPreparationMode.Normal, BXIBlock.Fields.Type.ID, BXIBlock.Fields.Active, BXIBlock.Fields.IndexContent, BXIBlock.Fields.Sites),
				new BXQueryParams(new BXPagingOptions(0, 1))
			);

			return (this.BlocksInternal[id] = blocks.Count > 0 ? blocks[0] : null);
		}
	}
}
