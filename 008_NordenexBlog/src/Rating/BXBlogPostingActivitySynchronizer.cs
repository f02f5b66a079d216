/*
 * Drives rating synchronization for blog posting activity in stages, all through stored
 * procedures. The first Engage call runs the engage procedure once, sets a flag in the shared
 * parameter bag and returns false. Each later Engage call reads a batch of blogs and creates any
 * missing rating counters for them, returning true only when the batch comes back empty. Calculate
 * works in batches of up to 30 inside a transaction and returns true once nothing is left, while
 * Disengage finishes in a single call. RunCustomAction runs per-blog actions, but only for the
 * posting activity component.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services.Rating;

namespace Nordenex.Blog.Rating
{
	public class BXBlogPostingActivitySynchronizer : BXRatingComponentSynchronizer
	{
		public override bool Engage(BXParamsBag<object> parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			int ratingId;
			if (!parameters.TryGetValue<int>("RatingId", out ratingId))
				throw new InvalidOperationException("Could not find ratingId!");

			bool isEngaged;
			// The flag is kept in the same bag passed from call to call, so a missing flag counts
			// as not engaged and sends the call to the engage branch.
			if (!parameters.TryGetValue<bool>("_BXBlogPostingActivitySynchronizer_IsEngaged", out isEngaged))
				isEngaged = false;

			if (!isEngaged)
			{
				using (BXSqlConnection connection = new BXSqlConnection())
				{
					connection.Open();
					using (BXSqlTransaction trans = connection.BeginTransaction())
					{
						using (BXSqlCommand cmd = new BXSqlCommand())
						{
							cmd.Connection = connection;
							cmd.Transaction = trans;

							cmd.CommandText = "BlogPostingActivity_Engage";
							cmd.CommandType = CommandType.StoredProcedure;

							cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
							cmd.ExecuteNonQuery();
						}
						trans.Commit();
					}
				}
				// Returning false reports the work as unfinished, and the next call with this bag
				// takes the counter-creation branch instead.
				parameters["_BXBlogPostingActivitySynchronizer_IsEngaged"] = true;
				return false;
			}
			else
			{
				List<int> blogs = new List<int>();
				using (BXSqlConnection connection = new BXSqlConnection())
				{
					connection.Open();
					using (BXSqlCommand cmd = new BXSqlCommand())
					{
						cmd.Connection = connection;

						cmd.CommandText = "BlogPostingActivity_GetEngagingBlogs";
						cmd.CommandType = CommandType.StoredProcedure;

						cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
						// Asks the procedure for at most 10 blogs per call.
						cmd.AddParameter("@Count", SqlDbType.Int, 10);

						using (BXSqlDataReader reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								blogs.Add(Convert.ToInt32(reader[0]));
							}
						}
					}
				}
				// Counters are created only after the reader and connection are closed. Each blog
				// id is passed as a string under the "BLOG" type.
				foreach (int blogId in blogs)
				{
					BXRatingCounter.CreateIfNeed(ratingId,
						new BXRatedItem("BLOG", blogId.ToString(), "BLOG"));
				}

				// Example: if 10 blogs come back the result is false and another round is needed;
				// if 0 come back engagement is finished.
				return (0 == blogs.Count);
			}
		}

		public override bool Calculate(BXParamsBag<object> parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			int ratingId;
			if (!parameters.TryGetValue<int>("RatingId", out ratingId))
				throw new InvalidOperationException("Could not find ratingId!");

			int blogsLeft = 0;
			using (BXSqlConnection connection = new BXSqlConnection())
			{
				connection.Open();
				using (BXSqlTransaction trans = connection.BeginTransaction())
				{
					using (BXSqlCommand cmd = new BXSqlCommand())
					{
						cmd.Connection = connection;
						cmd.Transaction = trans;

						cmd.CommandText = "BlogPostingActivity_Calculate";
						cmd.CommandType = CommandType.StoredProcedure;

						cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
						// The current local time, not UTC, goes to the procedure along with a
						// batch size of 30.
						cmd.AddParameter("@Now", SqlDbType.DateTime, DateTime.Now);
						cmd.AddParameter("@Count", SqlDbType.Int, 30);

						// The scalar is read as the number of blogs still left. A null result
						// converts to 0, and a failed conversion is swallowed, which leaves
						// blogsLeft at 0 and reports the work as done.
						object result = cmd.ExecuteScalar();
						try
						{
							blogsLeft = Convert.ToInt32(result);
						}
						catch { }
					}
					trans.Commit();
				}
			}

			// Example: 45 left returns false, and 0 left returns true.
			return (0 == blogsLeft);
		}

		public override bool Disengage(BXParamsBag<object> parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			int ratingId;
			if (!parameters.TryGetValue<int>("RatingId", out ratingId))
				throw new InvalidOperationException("Could not find ratingId!");

			using (BXSqlConnection connection = new BXSqlConnection())
			{
				connection.Open();
				using (BXSqlTransaction trans = connection.BeginTransaction())
				{
					using (BXSqlCommand cmd = new BXSqlCommand())
					{
						cmd.Connection = connection;
						cmd.Transaction = trans;

						cmd.CommandText = "BlogPostingActivity_Disengage";
						cmd.CommandType = CommandType.StoredProcedure;

						cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
						cmd.ExecuteNonQuery();
					}
					trans.Commit();
				}
			}

			// Disengaging always completes in a single call.
			return true;
		}

		public override bool RunCustomAction(BXRatingComponentAction customAction)
		{
			if (customAction == null)
				throw new ArgumentNullException("customAction");

			// Actions meant for other components, or actions with no integer BlogId, are skipped,
			// and they still return true.
			if (!typeof(BXBlogPostingActivityComponent).FullName.Equals(customAction.ComponentTypeName, StringComparison.Ordinal))
				return true;

			int blogId;
			if (!customAction.TryGetParameterValueAsInt32("BlogId", out blogId))
				return true;

			if (String.Equals(customAction.Name, "SyncByBlog", StringComparison.Ordinal))
				BXBlogPostingActivity.SynchronizeByBlog(blogId, null, null);
			else if (String.Equals(customAction.Name, "EngageForBlog", StringComparison.Ordinal))
			{
				// EngageForBlog first runs the per-blog procedure and then engages ratings for
				// that blog's rated item.
				using (BXSqlCommand cmdEngage = new BXSqlCommand("BlogPostingActivity_EngageForBlog", CommandType.StoredProcedure))
				{
					cmdEngage.AddParameter("@BlogId", SqlDbType.Int, blogId);
					cmdEngage.ExecuteNonQuery();
				}
				BXRating.EngageRatings(new BXBlogPostingActivityConfigInfo(), new BXRatedItem("BLOG", blogId.ToString()));
			}
			else if (String.Equals(customAction.Name, "DisengageForBlog", StringComparison.Ordinal))
			{
				// DisengageForBlog only runs its procedure. Unknown action names do nothing and
				// return true.
				using (BXSqlCommand cmdDisengage = new BXSqlCommand("BlogPostingActivity_DisengageForBlog", CommandType.StoredProcedure))
				{
					cmdDisengage.AddParameter("@BlogId", SqlDbType.Int, blogId);
					cmdDisengage.ExecuteNonQuery();
				}
			}

			return true;
		}
	}
}
