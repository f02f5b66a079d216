/*
 * Memoizes forum and topic lookups by id for one indexing pass, so each id reaches the database at
 * most once. On a cache miss, one row is queried inside the supplied transaction. The result is
 * stored even when it is null, so ids with no row are not queried again. The stem cache object is
 * only held here and handed back to callers unchanged.
 */
using System;
using System.Collections.Generic;

using Nordenex.DataLayer;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Rating;

namespace Nordenex.Forum
{
	internal class BXForumIndexingCache
	{
		object stemCache;
		Dictionary<int, BXForum> _forums;
		Dictionary<int, BXForumTopic> _topics;
		BXSqlTransaction tran;

		Dictionary<int, BXForum> ForumsInternal
		{
			// The dictionaries are created on first use, so a cache that is never queried
			// allocates nothing.
			get { return _forums ?? (_forums = new Dictionary<int, BXForum>()); }
		}
		Dictionary<int, BXForumTopic> TopicsInternal
		{
			get { return _topics ?? (_topics = new Dictionary<int, BXForumTopic>()); }
		}

		public object StemCache { get { return stemCache; } }

		public BXForumIndexingCache(object stemCache, BXSqlTransaction tran)
		{
			this.stemCache = stemCache;
			this.tran = tran;
		}

		public BXForum GetForum(int id)
		{
			// Ids of zero or below are rejected before any lookup or query takes place.
			if (id <= 0)
				throw new ArgumentException("Is not defined!", "id");

			BXForum forum;
			if (ForumsInternal.TryGetValue(id, out forum))
				return forum;

			// Paging from offset 0 with size 1 limits the query to at most one row, which is
			// enough for a lookup by id.
			BXQueryParams queryParams = new BXQueryParams(new BXPagingOptions(0, 1));
			queryParams.Transaction = tran;

			BXFilter filter = new BXFilter(
				new BXFilterItem(BXForum.Fields.Id, BXSqlFilterOperators.Equal, id)
			);

			// Sites are added to the selection, so the cached forum already carries its site
			// links.
			BXForumCollection forums = BXForum.GetList(filter, null, new BXSelectAdd(BXForum.Fields.Sites), queryParams);
			// Stores null when no row matched, which makes later calls for the same id return null
			// without querying.
			return ForumsInternal[id] = forums.Count > 0 ? forums[0] : null;
		}

		public BXForumTopic GetTopic(int id)
		{
			if (id <= 0)
				throw new ArgumentException("Is not defined!", "id");

			BXForumTopic topic;
			if (TopicsInternal.TryGetValue(id, out topic))
				return topic;

			BXQueryParams queryParams = new BXQueryParams(new BXPagingOptions(0, 1));
			queryParams.Transaction = tran;

			BXFilter filter = new BXFilter(
				new BXFilterItem(BXForumTopic.Fields.Id, BXSqlFilterOperators.Equal, id)
			);

			BXForumTopicCollection topics = BXForumTopic.GetList(filter, null, null, queryParams);
			return TopicsInternal[id] = topics.Count > 0 ? topics[0] : null;
		}
	}
}
