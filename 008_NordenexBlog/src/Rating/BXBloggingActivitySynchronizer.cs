/*
 * Runs the blogging activity rating through steps driven by the caller, with every step needing a
 * RatingId entry in the parameters bag and throwing without it. Engage first runs a setup
 * procedure, then on later calls creates user counters in batches, returning false until a batch
 * comes back empty. Engage keeps its progress in that bag, so the same bag must be passed on each
 * call. Calculate and Disengage each make one stored procedure call, and RunCustomAction
 * dispatches per-user sync, engage and disengage actions by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services.Rating;

namespace Nordenex.Blog.Rating
{
	public class BXBloggingActivitySynchronizer : Nordenex.Services.Rating.BXRatingComponentSynchronizer
	{
		public override bool Engage(BXParamsBag<object> parameters)
		{
			if(parameters == null)
				throw new ArgumentNullException("parameters");

			int ratingId;
			if(!parameters.TryGetValue<int>("RatingId", out ratingId))
				throw new InvalidOperationException("Could not find ratingId!");

			bool isEngaged;
			// A missing flag means this is the first call for this bag, so it defaults to false
			// and the setup branch runs.
			if(!parameters.TryGetValue<bool>("BloggingActivitySynchronizer.IsEngaged", out isEngaged))
				isEngaged = false;

			if(!isEngaged)
			{
				using(BXSqlConnection connection = new BXSqlConnection())
				{
					connection.Open();
					using(BXSqlTransaction transaction = connection.BeginTransaction())
					{
						using(BXSqlCommand cmd = new BXSqlCommand())
						{
							cmd.Connection = connection;
							cmd.Transaction = transaction;
							cmd.CommandText = "BloggingActivity_Engage";
							cmd.CommandType = CommandType.StoredProcedure;

							cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
							cmd.ExecuteNonQuery();
						}
						// Setup commits before the flag is set; if the procedure throws, the flag
						// stays unset and the next call repeats setup.
						transaction.Commit();
					}
				}

				// Marking the bag makes every later call with it skip setup and go to the batching
				// branch below.
				parameters["BloggingActivitySynchronizer.IsEngaged"] = true;

				//need another step
				return false;
			}

			//need another N steps
			bool mightFinish;
			List<int> userIds = new List<int>();
			using(BXSqlConnection connection = new BXSqlConnection())
			{
				connection.Open();
				using(BXSqlCommand cmd = new BXSqlCommand())
				{
					cmd.Connection = connection;
					cmd.CommandText = "BloggingActivity_GetEngagingUsers";
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
					// Users are requested ten at a time, and a counter is created for each user
					// returned.
					cmd.AddParameter("@Count", SqlDbType.Int, 10);

					using(BXSqlDataReader reader = cmd.ExecuteReader())
					{
						while(reader.Read())
							userIds.Add(Convert.ToInt32(reader[0]));
					}
				}
			}

			foreach(int userId in userIds)
			{
				// Each user is rated as a USER item with its id as a string, e.g. 42 becomes "42".
				BXRatingCounter.CreateIfNeed(ratingId, new Nordenex.Services.Rating.BXRatedItem("USER", userId.ToString(), "USER"));
			}

			// Only an empty batch reports completion; a batch of 1 to 10 users returns false and
			// asks for another call.
			mightFinish = userIds.Count == 0;
			return mightFinish;
		}

		public override bool Calculate(BXParamsBag<object> parameters)
		{
			if(parameters == null)
				throw new ArgumentNullException("parameters");

			int ratingId;
			if(!parameters.TryGetValue<int>("RatingId", out ratingId))
				throw new InvalidOperationException("Could not find ratingId!");

			// When the procedure throws, the error is passed on and the transaction is not committed.
			int errors = 0;
			using(BXSqlConnection connection = new BXSqlConnection())
			{
				connection.Open();
				using(BXSqlTransaction transaction = connection.BeginTransaction())
				{
					using(BXSqlCommand cmd = new BXSqlCommand())
					{
						cmd.Connection = connection;
						cmd.Transaction = transaction;
						cmd.CommandText = "BloggingActivity_Calculate";
						cmd.CommandType = CommandType.StoredProcedure;

						cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
						cmd.AddParameter("@Now", SqlDbType.DateTime, DateTime.Now);
						// @Now is taken once here, so the whole procedure call sees a single
						// timestamp.
						cmd.AddParameter("@Count", SqlDbType.Int, 30);

						try
						{
							// Convert.ToInt32 turns a null scalar into 0, which counts as success.
							errors = Convert.ToInt32(cmd.ExecuteScalar());
						}
						catch
						{
							throw;
						}
					}
					transaction.Commit();
				}
			}

			// Any nonzero count from the procedure, e.g. 3, makes this return false.
			return errors == 0;
		}

		public override bool Disengage(BXParamsBag<object> parameters)
		{
			if(parameters == null)
				throw new ArgumentNullException("parameters");

			int ratingId;
			if(!parameters.TryGetValue<int>("RatingId", out ratingId))
				throw new InvalidOperationException("Could not find ratingId!");

			using(BXSqlConnection connection = new BXSqlConnection())
			{
				connection.Open();
				using(BXSqlTransaction transaction = connection.BeginTransaction())
				{
					using(BXSqlCommand cmd = new BXSqlCommand())
					{
						cmd.Connection = connection;
						cmd.Transaction = transaction;
						cmd.CommandText = "BloggingActivity_Disengage";
						cmd.CommandType = CommandType.StoredProcedure;

						cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
						// Disengage is a single procedure call, so unless it throws it always
						// reports completion.
						cmd.ExecuteNonQuery();
					}

					transaction.Commit();
				}
			}

			//everything is done
			return true;
		}

		public override bool RunCustomAction(BXRatingComponentAction customAction)
		{
			if(customAction == null)
				throw new ArgumentNullException("customAction");

			// Actions addressed to another component type are ignored but still answered with
			// true.
			if(!string.Equals(customAction.ComponentTypeName, typeof(BXBloggingActivityComponent).FullName, StringComparison.Ordinal))
				return true;

			int userId;
			// SyncByUser is checked on its own, outside the else-if chain below; since the names
			// differ, at most one branch acts per action.
			if(string.Equals(customAction.Name, "SyncByUser", StringComparison.Ordinal)
				&& customAction.TryGetParameterValueAsInt32("UserId", out userId))
			{
				BXBloggingActivity.SynchronizeByUser(userId, null, null);
			}

			// Each branch acts only when UserId can be read as an Int32; otherwise the action is
			// skipped without error.
			if(string.Equals(customAction.Name, "SyncPostByUser", StringComparison.Ordinal))
			{
				if(customAction.TryGetParameterValueAsInt32("UserId", out userId))
					BXBloggingActivity.SynchronizePostByUser(userId, null, null);
			}
			else if(string.Equals(customAction.Name, "SyncCommentByUser", StringComparison.Ordinal))
			{
				if(customAction.TryGetParameterValueAsInt32("UserId", out userId))
					BXBloggingActivity.SynchronizeCommentByUser(userId, null, null);
			}
			else if(string.Equals(customAction.Name, "EngageForUser", StringComparison.Ordinal))
			{
				if(customAction.TryGetParameterValueAsInt32("UserId", out userId))
				{
					// The per-user procedure runs first, then the blogging activity ratings are
					// engaged for that user's item.
					using(BXSqlCommand cmd = new BXSqlCommand("BloggingActivity_EngageForUser", CommandType.StoredProcedure))
					{
						cmd.AddParameter("@UserId", SqlDbType.Int, userId);
						cmd.ExecuteNonQuery();
					}

					BXRating.EngageRatings(new BXBloggingActivityConfigInfo(), new BXRatedItem("USER", userId.ToString()));
				}
			}
			else if(string.Equals(customAction.Name, "DisengageForUser", StringComparison.Ordinal))
			{
				if(customAction.TryGetParameterValueAsInt32("UserId", out userId))
				{
					using(BXSqlCommand cmd = new BXSqlCommand("BloggingActivity_DisengageForUser", CommandType.StoredProcedure))
					{
						cmd.AddParameter("@UserId", SqlDbType.Int, userId);
						cmd.ExecuteNonQuery();
					}
				}
			}

			// Every path reaches here with true, including unknown action names.
			return true;
		}
	}
}
