/*
 * Makes sure rating counters exist for the users that a stored procedure returns for one rating.
 * Engage needs an int RatingId in the bag and reads user ids from the first column of the result.
 * It then calls CreateIfNeed for each id as a USER item. It returns true only when the procedure
 * gave no rows.
 */
namespace Nordenex.Blog.Rating
{
	using System;
	using System.Collections.Generic;
	using Nordenex;
	using Nordenex.DataLayer;
	using Nordenex.DataTypes;
	using Nordenex.Services.Rating;
	using System.Data;

	public class BXBlogCommentVotingSynchronizer : BXRatingComponentSynchronizer
	{
		public override bool Engage(BXParamsBag<object> parameters)
		{
			if (parameters == null)
			{
				throw new ArgumentNullException("parameters");
			}

			int ratingId;

			if (!parameters.TryGetValue<int>("RatingId", out ratingId))
			{
				throw new InvalidOperationException("Could not find ratingId!");
			}

			List<int> users = new List<int>();

			// The ids are buffered first, so the reader and connection are disposed before any
			// counter is created.
			using (BXSqlConnection connection = new BXSqlConnection())
			{
				connection.Open();

				using (BXSqlCommand command = new BXSqlCommand())
				{
					command.Connection = connection;
					command.CommandText = "BlogCommentVoting_GetEngagingUsers";
					command.CommandType = CommandType.StoredProcedure;
					command.AddParameter("@RatingId", SqlDbType.Int, ratingId);
					command.AddParameter("@Count", SqlDbType.Int, 5);

					using (BXSqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							users.Add(Convert.ToInt32(reader[0]));
						}
					}
				}
			}

			foreach (int singleUserId in users)
			{
				BXRatingCounter.CreateIfNeed(ratingId, new BXRatedItem("USER", singleUserId.ToString(), "USER"));
			}

			return users.Count == 0;
		}
	}
}
