/*
 * When a topic rating is engaged, asks a stored procedure for up to five users who voted on the
 * topic under that rating, then calls CreateIfNeed to get a USER rating counter for each of them.
 * It returns true only when no such users were found. A missing bag or a missing RatingId throws
 * before any database work.
 */
using System;
using System.Collections.Generic;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services.Rating;

namespace Nordenex.Forum.Rating
{
	public class BXForumTopicVotingSynchronizer : BXRatingComponentSynchronizer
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

			// get up to five users, who voted for the topic using this rating
			List<int> userIds = new List<int>();
			using (BXSqlConnection connection = new BXSqlConnection())
			{
				connection.Open();
				using (BXSqlCommand cmd = new BXSqlCommand())
				{
					cmd.Connection = connection;
					cmd.CommandText = "ForumTopicVoting_GetEngagingUsers";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.AddParameter("@RatingId", System.Data.SqlDbType.Int, ratingId);
					cmd.AddParameter("@Count", System.Data.SqlDbType.Int, 5);

					using(var reader = cmd.ExecuteReader())
					{
						while(reader.Read())
						{
							// Only the first column of each row is read, converted to an int user
							// ID.
							userIds.Add(Convert.ToInt32(reader[0]));
						}
					}
				}
			}

			foreach(int userId in userIds)
			{
				BXRatingCounter.CreateIfNeed(ratingId, new BXRatedItem("USER", userId.ToString(), "USER"));
			}
			// True when no voting users were returned, false after counters were requested for one
			// to five users.
			return (userIds.Count == 0);
		}
	}
}
