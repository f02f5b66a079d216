/*
 * Connects the forum to the rating subsystem through three parts: synchronizers that feed forum
 * users into ratings, a topic-voting configuration with its JSON converter and editor, and a
 * static listener for rating, topic, post, user and vote events. Each synchronizer method reads
 * the rating ID from the parameter bag and calls a stored procedure. Batch steps return true once
 * a batch comes back empty. The listener starts background synchronizations or engages ratings
 * only when the matching engaging info reports IsEngaged, and any rating change resets those
 * infos.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Nordenex.Services.Rating;
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.CommunicationUtility;
using Nordenex.CommunicationUtility.Rating;

namespace Nordenex.Forum.Rating
{
	/// <summary>
	/// Engages users for a post-voting rating in batches.
	/// </summary>
	public class BXForumPostVotingSynchronizer : BXRatingComponentSynchronizer
	{
		#region Constructor

		#endregion

		#region Overridden

		/// <summary>
		/// Each call asks the procedure for up to five users and makes sure each one has a rating
		/// counter. True is returned only when the procedure returns no users, so any non-empty
		/// batch, even of one user, returns false.
		/// </summary>
		public override bool Engage(BXParamsBag<object> parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			int ratingId;
			// A missing RatingId entry throws instead of being treated as an empty result.
			if (!parameters.TryGetValue<int>("RatingId", out ratingId))
				throw new InvalidOperationException("Could not find ratingId!");

			List<int> usersListToEngage = new List<int>();

			using (BXSqlConnection connection = new BXSqlConnection())
			{
				connection.Open();

				using (BXSqlCommand command = new BXSqlCommand())
				{
					command.Connection = connection;

					command.CommandText = "ForumPostVoting_GetEngagingUsers";
					command.CommandType = CommandType.StoredProcedure;

					command.AddParameter("@RatingId", SqlDbType.Int, ratingId);
					command.AddParameter("@Count", SqlDbType.Int, 5);

					using (BXSqlDataReader sqlReader = command.ExecuteReader())
					{
						while (sqlReader.Read())
						{
							usersListToEngage.Add(Convert.ToInt32(sqlReader[0]));
						}
					}
				}
			}

			foreach (int usersToEngage in usersListToEngage)
			{
				// Counters are keyed by type "USER" and the user ID as text; for example, user 15
				// becomes the item ("USER", "15", "USER").
				BXRatingCounter.CreateIfNeed(ratingId, new BXRatedItem("USER", usersToEngage.ToString(), "USER"));
			}

			return (usersListToEngage.Count == 0);
		}

		#endregion
	}

	/// <summary>
	/// Voting configuration for forum topics. It names the component type and its XML tag, and
	/// delegates JSON handling to BXForumTopicVotingConfigJsonConv.
	/// </summary>
	public class BXForumTopicVotingConfig : BXRatingVotingConfig
	{
		public static string GetXmlTagName()
		{
			return "forumTopicVotingConfig";
		}

		#region Properties

		public override string XmlTagName
		{
			get
			{
				return BXForumTopicVotingConfig.GetXmlTagName();
			}
		}

		public override Type Type
		{
			get
			{
				return typeof(BXForumTopicVotingComponent);
			}
		}

		#endregion

		#region Methods

		public override IDictionary<string, object> Serialize(System.Web.Script.Serialization.JavaScriptSerializer serializer)
		{
			return new BXForumTopicVotingConfigJsonConv().Serialize(this, serializer);
		}

		public override void Deserialize(IDictionary<string, object> dictionary, System.Web.Script.Serialization.JavaScriptSerializer serializer)
		{
			// Deserializes into a fresh instance of this object's runtime type, then copies that
			// into this one through Assign, so the call updates the existing object rather than
			// replacing it.
			this.Assign((BXForumTopicVotingConfig)new BXForumTopicVotingConfigJsonConv().Deserialize(dictionary, this.GetType(), serializer));
		}

		public override global::System.Web.Script.Serialization.JavaScriptConverter[] CreateJsonConverters()
		{
			// The converter list handed to the serializer, holding one converter for this config
			// type.
			return new System.Web.Script.Serialization.JavaScriptConverter[] { new BXForumTopicVotingConfigJsonConv() };
		}

		#endregion
	}

	public class BXForumTopicVotingConfigJsonConv : BXRatingVotingConfigJsonConv
	{
		#region Properties

		/// <summary>
		/// Restricts the converter to the topic config, so the serializer uses it for no other
		/// type.
		/// </summary>
		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				return new Type[] { typeof(BXForumTopicVotingConfig) };
			}
		}

		#endregion
	}

	/// <summary>
	/// Editor for the topic-voting config, specialised only through its type arguments.
	/// </summary>
	public class BXForumTopicVotingConfigEditor : BXRatingVotingConfigEditor<BXForumTopicVotingComponent, BXForumTopicVotingConfig>
	{

	}

	/// <summary>
	/// Synchronizer for the forum-activity rating. It engages in two phases, then calculates and
	/// disengages through stored procedures.
	/// </summary>
	public class BXForumActivitySynchronizer : BXRatingComponentSynchronizer
	{
		#region Constructor

		#endregion

		#region Overridden

		/// <summary>
		/// Works in two phases. The first call, with no IsEngaged flag in the bag, runs
		/// ForumActivity_Engage once and returns false. Later calls with the same bag fetch users
		/// ten at a time. The flag lives only in the bag, so a caller that passes a new bag repeats
		/// the first phase.
		/// </summary>
		public override bool Engage(BXParamsBag<object> parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			int ratingId;
			if (!parameters.TryGetValue<int>("RatingId", out ratingId))
				throw new InvalidOperationException("Could not find ratingId!");

			bool isEngaged;
			// An absent flag means the first phase has not run yet.
			if (!parameters.TryGetValue<bool>("ForumActivitySynchronizer.IsEngaged", out isEngaged))
				isEngaged = false;

			if (!isEngaged)
			{
				using (BXSqlConnection connection = new BXSqlConnection())
				{
					connection.Open();

					// The engage procedure runs in its own committed transaction before the flag
					// is set, so an exception there leaves the flag unset.
					using (BXSqlTransaction tx = connection.BeginTransaction())
					{
						using (BXSqlCommand command = new BXSqlCommand())
						{
							command.Connection = connection;
							command.Transaction = tx;

							command.CommandText = "ForumActivity_Engage";
							command.CommandType = CommandType.StoredProcedure;

							command.AddParameter("@RatingId", SqlDbType.Int, ratingId);

							command.ExecuteNonQuery();
						}

						tx.Commit();
					}
				}

				// Recorded in the bag so the next call skips straight to the batch phase.
				parameters["ForumActivitySynchronizer.IsEngaged"] = true;

				// Returns false because no users have been engaged yet.
				return false;
			}

			List<int> usersListToEngage = new List<int>();

			using (BXSqlConnection connection = new BXSqlConnection())
			{
				connection.Open();

				using (BXSqlCommand command = new BXSqlCommand())
				{
					command.Connection = connection;

					command.CommandText = "ForumActivity_GetEngagingUsers";
					command.CommandType = CommandType.StoredProcedure;

					command.AddParameter("@RatingId", SqlDbType.Int, ratingId);
					command.AddParameter("@Count", SqlDbType.Int, 10);

					using (BXSqlDataReader sqlReader = command.ExecuteReader())
					{
						while (sqlReader.Read())
						{
							usersListToEngage.Add(Convert.ToInt32(sqlReader[0]));
						}
					}
				}
			}

			foreach (int usersToEngage in usersListToEngage)
			{
				BXRatingCounter.CreateIfNeed(ratingId, new BXRatedItem("USER", usersToEngage.ToString(), "USER"));
			}

			// Same end rule as the post-voting synchronizer: true only once a batch is empty.
			return (usersListToEngage.Count == 0);
		}

		/// <summary>
		/// Each call runs ForumActivity_Calculate with the current local time and a count of 30. It
		/// returns true once the procedure reports that nothing was updated; for example, a result
		/// of 30 returns false and a result of 0 returns true.
		/// </summary>
		public override bool Calculate(BXParamsBag<object> parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			int ratingId;
			if (!parameters.TryGetValue<int>("RatingId", out ratingId))
				throw new InvalidOperationException("Could not find ratingId!");

			int updatedCount = 0;

			using (BXSqlConnection connection = new BXSqlConnection())
			{
				connection.Open();

				using (BXSqlTransaction tx = connection.BeginTransaction())
				{
					using (BXSqlCommand command = new BXSqlCommand())
					{
						command.Connection = connection;
						command.Transaction = tx;

						command.CommandText = "ForumActivity_Calculate";
						command.CommandType = CommandType.StoredProcedure;

						command.AddParameter("@RatingId", SqlDbType.Int, ratingId);
						command.AddParameter("@Now", SqlDbType.DateTime, DateTime.Now);
						command.AddParameter("@Count", SqlDbType.Int, 30);

						object result = command.ExecuteScalar();
						try
						{
							// A non-numeric result leaves updatedCount at zero, which
							// the return below reads as finished.
							updatedCount = Convert.ToInt32(result);
						}
						catch
						{
						}
					}

					// Committed even when the result could not be converted.
					tx.Commit();
				}
			}

			return (updatedCount == 0);
		}

		/// <summary>
		/// A single procedure call undoes the engagement, and the method always reports completion.
		/// </summary>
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

				using (BXSqlTransaction tx = connection.BeginTransaction())
				{
					using (BXSqlCommand command = new BXSqlCommand())
					{
						command.Connection = connection;
						command.Transaction = tx;

						command.CommandText = "ForumActivity_Disengage";
						command.CommandType = CommandType.StoredProcedure;

						command.AddParameter("@RatingId", SqlDbType.Int, ratingId);

						command.ExecuteNonQuery();
					}

					tx.Commit();
				}
			}

			return true;
		}

		/// <summary>
		/// Dispatches custom actions addressed to the forum-activity component by exact,
		/// case-sensitive name. Actions for other component types, unknown names, and a UserId that
		/// cannot be read as an int are all skipped, and the result is true in every case.
		/// </summary>
		public override bool RunCustomAction(BXRatingComponentAction customAction)
		{
			if (customAction == null)
				throw new ArgumentNullException("customAction");

			if (!String.Equals(customAction.ComponentTypeName, typeof(BXForumActivityComponent).FullName, StringComparison.Ordinal))
				return true;

			if (String.Equals(customAction.Name, "SyncByUser", StringComparison.Ordinal))
			{
				int userId = 0;

				if (customAction.TryGetParameterValueAsInt32("UserId", out userId))
				{
					BXForumActivity.SynchronizeByUser(userId, null, null);
				}
			}
			else if (String.Equals(customAction.Name, "SyncTopicByUser", StringComparison.Ordinal))
			{
				int userId = 0;

				if (customAction.TryGetParameterValueAsInt32("UserId", out userId))
				{
					BXForumActivity.SynchronizeTopicByUser(userId, null, null);
				}
			}
			else if (String.Equals(customAction.Name, "SyncPostByUser", StringComparison.Ordinal))
			{
				int userId = 0;

				if (customAction.TryGetParameterValueAsInt32("UserId", out userId))
				{
					BXForumActivity.SynchronizePostByUser(userId, null, null);
				}
			}
			else if (String.Equals(customAction.Name, "EngageForUser", StringComparison.Ordinal))
			{
				int userId = 0;

				if (customAction.TryGetParameterValueAsInt32("UserId", out userId))
				{
					// Engaging a new user first runs the procedure for that user, then engages the
					// activity ratings for the user's rated item.
					using (BXSqlCommand command = new BXSqlCommand("ForumActivity_EngageForUser", CommandType.StoredProcedure))
					{
						command.AddParameter("@UserId", SqlDbType.Int, userId);
						command.ExecuteNonQuery();
					}

					BXRating.EngageRatings(new BXForumActivityConfigInfo(), new BXRatedItem("User", userId.ToString()));
				}
			}
			else if (String.Equals(customAction.Name, "DisengageForUser", StringComparison.Ordinal))
			{
				int userId = 0;

				if (customAction.TryGetParameterValueAsInt32("UserId", out userId))
				{
					// Disengaging only runs the procedure; no rating call follows.
					using (BXSqlCommand command = new BXSqlCommand("ForumActivity_DisengageForUser", CommandType.StoredProcedure))
					{
						command.AddParameter("@UserId", SqlDbType.Int, userId);
						command.ExecuteNonQuery();
					}
				}
			}

			return true;
		}

		#endregion
	}

	/// <summary>
	/// Static event listener that keeps forum ratings in step with forum data. All handlers share
	/// the engaging infos held in its static fields.
	/// </summary>
	[BXMessageReceiver()]
	public static class BXForumRatingComponentSyncManager
	{
		/// <summary>
		/// One engaging info per rating configuration. The handlers read IsEngaged from these
		/// before doing any work.
		/// </summary>
		private static readonly BXRatingComponentEngagingInfo forumActivityEngagingInfo = new BXRatingComponentEngagingInfo(new BXForumActivityConfigInfo());
		private static readonly BXRatingComponentEngagingInfo topicEngagingInfo = new BXRatingComponentEngagingInfo(new BXForumTopicVotingConfigInfo());
		private static readonly BXRatingComponentEngagingInfo postEngagingInfo = new BXRatingComponentEngagingInfo(new BXForumPostVotingConfigInfo());
		
		[BXEventListener("Nordenex.Main.Rating.OnAfterUpdate")]
		[BXEventListener("Nordenex.Main.Rating.OnAfterCreate")]
		[BXEventListener("Nordenex.Main.Rating.OnAfterDelete")]
		public static void HandleRatingChange(BXCommand command)
		{
			BXRating rating = null;

			if (command == null || !command.Parameters.TryGetValue<BXRating>("Entity", out rating) || rating == null)
				return;

			// Creating an inactive rating leaves the infos alone. Updates and deletions reset them
			// regardless of the Active flag.
			if (!rating.Active && String.Equals(command.Action, "Nordenex.Main.Rating.OnAfterCreate", StringComparison.Ordinal))
				return;

			forumActivityEngagingInfo.Reset();
			topicEngagingInfo.Reset();
			postEngagingInfo.Reset();
		}

		[BXEventListener("Nordenex.forum.ForumTopic.OnAfterCreate")]
		[BXEventListener("Nordenex.forum.ForumTopic.OnAfterDelete")]
		[BXEventListener("Nordenex.forum.ForumTopic.OnAfterUpdate")]
		public static void HandleForumTopicChange(BXCommand command)
		{
			// No synchronization starts unless the forum-activity rating is engaged.
			if (!forumActivityEngagingInfo.IsEngaged)
				return;

			BXForumTopic topic = null;

			if (command == null || !command.Parameters.TryGetValue<BXForumTopic>("Entity", out topic) || topic == null)
				return;

			// Topics without a positive author ID, such as anonymous ones, start no sync.
			if (topic.AuthorId <= 0)
				return;

			// Creating a topic recounts only the author's topics; an update or deletion recounts
			// the author's whole activity. For example, creation yields the name
			// "RatingSync:{Act:ForumSync.SyncTopicByUser}".
			string actionName = String.Equals(command.Action, "Nordenex.forum.ForumTopic.OnAfterCreate", StringComparison.Ordinal) ? "SyncTopicByUser" : "SyncByUser";

			BXRatingSynchronizerSettings synchronizerSettings = new BXRatingSynchronizerSettings();
			synchronizerSettings.Name = "RatingSync:{Act:ForumSync." + actionName + "}";
			// The synchronizer always runs in the background (a scheduler agent): the custom
			// action recounts the user, then the ratings are recalculated.
			synchronizerSettings.Mode = BXRatingSynchronizerMode.ComponentCustomAction
				| BXRatingSynchronizerMode.CalculateAllRatings;

			BXRatingComponentAction computeForUserAction = new BXRatingComponentAction(typeof(BXForumActivityComponent).FullName, actionName);
			// Action parameters are strings, and RunCustomAction parses UserId back to an int.
			computeForUserAction.Parameters["UserId"] = topic.AuthorId.ToString();

			synchronizerSettings.CustomActions.Add(computeForUserAction);

			BXRatingSynchronizer.Start(synchronizerSettings);
		}

		[BXEventListener("Nordenex.forum.ForumPost.OnAfterDelete")]
		[BXEventListener("Nordenex.forum.ForumPost.OnAfterCreate")]
		[BXEventListener("Nordenex.forum.ForumPost.OnAfterUpdate")]
		public static void HandleForumPostChange(BXCommand command)
		{
			if (!forumActivityEngagingInfo.IsEngaged)
				return;

			BXForumPost post = null;

			if (command == null || !command.Parameters.TryGetValue<BXForumPost>("Entity", out post) || post == null)
				return;

			if (post.AuthorId <= 0)
				return;

			// Every post event, creation included, uses the post-only recount.
			BXRatingSynchronizerSettings synchronizerSettings = new BXRatingSynchronizerSettings();
			synchronizerSettings.Name = "RatingSync:{Act:ForumSync.SyncPostByUser}";
			synchronizerSettings.Mode = BXRatingSynchronizerMode.ComponentCustomAction
				| BXRatingSynchronizerMode.CalculateAllRatings;

			BXRatingComponentAction computeForUserAction = new BXRatingComponentAction(typeof(BXForumActivityComponent).FullName, "SyncPostByUser");
			computeForUserAction.Parameters["UserId"] = post.AuthorId.ToString();

			synchronizerSettings.CustomActions.Add(computeForUserAction);

			BXRatingSynchronizer.Start(synchronizerSettings);
		}

		[BXEventListener("Nordenex.forum.ForumUser.OnAfterCreate")]
		[BXEventListener("Nordenex.forum.ForumUser.OnAfterDelete")]
		public static void HandleForumUserChange(BXCommand command)
		{
			if (!forumActivityEngagingInfo.IsEngaged)
				return;

			BXForumUser forumUser = null;

			if (command == null || !command.Parameters.TryGetValue<BXForumUser>("Entity", out forumUser) || forumUser == null)
				return;

			// Only creation and deletion are acted on; any other action name is ignored. Both use
			// the forum user's own ID rather than an author ID, and neither checks that the ID is
			// positive.
			if (String.Equals(command.Action, "Nordenex.forum.ForumUser.OnAfterCreate", StringComparison.Ordinal))
			{
				BXRatingSynchronizerSettings synchronizerSettings = new BXRatingSynchronizerSettings();
				synchronizerSettings.Name = "RatingSync:{Act:ForumSync.EngageForUser}";
				// The custom action only, without the rating recalculation of topic and post
				// syncs.
				synchronizerSettings.Mode = BXRatingSynchronizerMode.ComponentCustomAction;

				BXRatingComponentAction computeForUserAction = new BXRatingComponentAction(typeof(BXForumActivityComponent).FullName, "EngageForUser");
				computeForUserAction.Parameters["UserId"] = forumUser.Id.ToString();

				synchronizerSettings.CustomActions.Add(computeForUserAction);

				BXRatingSynchronizer.Start(synchronizerSettings);
			}
			else if (String.Equals(command.Action, "Nordenex.forum.ForumUser.OnAfterDelete", StringComparison.Ordinal))
			{
				BXRatingSynchronizerSettings synchronizerSettings = new BXRatingSynchronizerSettings();
				synchronizerSettings.Name = "RatingSync:{Act:ForumSync.DisengageForUser}";
				synchronizerSettings.Mode = BXRatingSynchronizerMode.ComponentCustomAction;

				BXRatingComponentAction computeForUserAction = new BXRatingComponentAction(typeof(BXForumActivityComponent).FullName, "DisengageForUser");
				computeForUserAction.Parameters["UserId"] = forumUser.Id.ToString();

				synchronizerSettings.CustomActions.Add(computeForUserAction);

				BXRatingSynchronizer.Start(synchronizerSettings);
			}
		}

		/// <summary>
		/// Engages voting ratings for the author of a newly voted topic or post.
		/// </summary>
		[BXEventListener("Nordenex.CommunicationUtility.RatingVoting.OnAfterCreate")]
		public static void HandleRatingVotingChange(BXCommand command)
		{
			BXRatingVoting ratingVoting = null;

			// The action name is checked again, so only vote creation is handled.
			if (command == null || !String.Equals(command.Action, "Nordenex.CommunicationUtility.RatingVoting.OnAfterCreate", StringComparison.Ordinal)
				|| !command.Parameters.TryGetValue<BXRatingVoting>("Entity", out ratingVoting) || ratingVoting == null)
				return;

			int entityId;
			// The rated item's identity must be an integer ID. For example, "42" gives entity 42,
			// while any other text ends the handler.
			if (!Int32.TryParse(ratingVoting.RatedItem.Identity, out entityId))
				return;

			// Type names are compared exactly and case-sensitively. A FORUMTOPIC vote while topic
			// voting is not engaged falls through to the post branch, whose type check then fails,
			// so nothing happens.
			if (topicEngagingInfo.IsEngaged && String.Equals(ratingVoting.RatedItem.TypeName, "FORUMTOPIC", StringComparison.Ordinal))
			{
				BXFilter filter = new BXFilter(
					new BXFilterItem(BXForumTopic.Fields.Id, BXSqlFilterOperators.Equal, entityId)
				);

				// Loads at most one topic, selecting only its AuthorId column. A missing topic
				// gives an empty collection and no engagement.
				BXForumTopicCollection forumTopicCollection = BXForumTopic.GetList(
					filter,
					null,
					new BXSelect(BXForumTopic.Fields.AuthorId),
					new BXQueryParams(new BXPagingOptions(0, 1))
				);

				if (forumTopicCollection.Count > 0)
				{
					// For example, a vote on topic 42 written by user 7 engages the topic-voting
					// ratings for the rated item ("User", "7").
					BXRating.EngageRatings(new BXForumTopicVotingConfigInfo(), new BXRatedItem("User", forumTopicCollection[0].AuthorId.ToString()));
				}
			}
			else if (postEngagingInfo.IsEngaged && String.Equals(ratingVoting.RatedItem.TypeName, "FORUMPOST", StringComparison.Ordinal))
			{
				BXFilter filter = new BXFilter(
					new BXFilterItem(BXForumPost.Fields.Id, BXSqlFilterOperators.Equal, entityId)
				);

				// Same lookup for posts, selecting only the author.
				BXForumPostCollection forumPostCollection = BXForumPost.GetList(
					filter,
					null,
					new BXSelect(BXForumPost.Fields.AuthorId),
					new BXQueryParams(new BXPagingOptions(0, 1))
				);

				if (forumPostCollection.Count > 0)
				{
					BXRating.EngageRatings(new BXForumPostVotingConfigInfo(), new BXRatedItem("User", forumPostCollection[0].AuthorId.ToString()));
				}
			}
		}
	}
}
