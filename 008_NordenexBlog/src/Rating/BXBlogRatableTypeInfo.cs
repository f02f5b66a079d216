/*
 * Registers blogs with the rating service as the ratable entity type "BLOG", exposed through a
 * lazily created singleton. GetEngagingItems runs a stored procedure for a rating and wraps each
 * returned blog id in a BXRatedItem. HandleUserDeletion runs on the
 * "Nordenex.Blog.Blog.OnAfterDelete" event. It deletes the deleted blog's rating counters inside
 * the transaction passed with that event.
 */
namespace Nordenex.Blog.Rating
{
	using System;
	using System.Data;
	using System.Data.Common;
	using System.Collections.Generic;
	using Nordenex;
	using Nordenex.Modules;
	using Nordenex.DataTypes;
	using Nordenex.DataLayer;
	using Nordenex.UI;
	using Nordenex.IO;
	using Nordenex.Configuration;
	using Nordenex.Services;
	using Nordenex.Services.Rating;
	using Nordenex.Blog;

	[BXMessageReceiver]
	public class BXBlogRatableTypeInfo : BXRatableEntityTypeInfo
	{
		#region Construction and utils

		/// <summary>
		/// The constructor is private, so Current is the only place an instance is created. Name
		/// and CustomPropertyEntityId are both "BLOG".
		/// </summary>
		private BXBlogRatableTypeInfo()
		{
			base.Name = "BLOG";
			base.Description = BXBlogModule.GetMessageRaw("TypeDescription.Blog");
			base.CustomPropertyEntityId = "BLOG";
		}

		/// <summary>
		/// The field is volatile so that a thread reading it without the lock sees a fully
		/// constructed instance.
		/// </summary>
		private static volatile BXBlogRatableTypeInfo current = null;
		private static readonly object syncRoot = new object();

		/// <summary>
		/// Uses double-checked creation: a lock-free read first, then a re-check under syncRoot, so
		/// only one instance is ever built.
		/// </summary>
		public static BXBlogRatableTypeInfo Current
		{
			get
			{
				BXBlogRatableTypeInfo result = current;
				if (result != null)
				{
					return result;
				}
				lock (syncRoot)
				{
					if (current == null)
					{
						current = new BXBlogRatableTypeInfo();
					}
				}
				return current;
			}
		}

		#endregion

		public override BXRatedItem[] GetEngagingItems(int ratingId, int limit)
		{
			List<BXRatedItem> result = new List<BXRatedItem>();

			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				cmd.CommandText = "RatingVoting_GetEngagingBlogs";
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
				cmd.AddParameter("@Count", SqlDbType.Int, limit);

				using (BXSqlDataReader dataReader = cmd.ExecuteReader())
				{
					while (dataReader.Read())
					{
						// The first column of each row is read as a blog id.
						result.Add(new BXRatedItem("BLOG", Convert.ToInt32(dataReader[0])));
					}
				}
			}

			return result.ToArray();
		}

		[BXEventListener("Nordenex.Blog.Blog.OnAfterDelete")]
		public static void HandleUserDeletion(BXCommand command)
		{
			// Returns quietly when there is no command or its "Entity" parameter is missing or
			// null.
			BXBlog blog = null;
			if (command == null
				|| !command.Parameters.TryGetValue("Entity", out blog)
				|| blog == null)
			{
				return;
			}

			// The helper wraps the "Transaction" parameter and supplies the connection and
			// transaction each Delete uses. Commit runs only after every counter has been deleted.
			using (BXSqlTransactionHelper transactionHelper = new BXSqlTransactionHelper(command.Parameters.Get<BXSqlTransaction>("Transaction")))
			{
				// The blog has one counter in each rating bound to blogs; all of them are deleted.
				BXRatingCounterCollection counters = BXRatingCounter.GetList(
					new BXFilter(new BXFilterItem(BXRatingCounter.Fields.BoundEntityTypeId, BXSqlFilterOperators.Equal, Current.Name),
						new BXFilterItem(BXRatingCounter.Fields.BoundEntityId, BXSqlFilterOperators.Equal, blog.Id)),
					null,
					new BXSelect(BXRatingCounter.Fields.Id),
					null
				);

				foreach (BXRatingCounter counter in counters)
				{
					counter.Delete(transactionHelper.Connection, transactionHelper.Transaction);
				}
				transactionHelper.Commit();
			}
		}
	}
}
