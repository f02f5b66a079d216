/*
 * Sends notification emails about a new forum post to the subscribers of its forum or topic, in
 * batches. Send checks the post, forum and topic, picks the permission names a subscriber must
 * hold, and asks GetSqlCommandText for a query that returns subscriptions ordered by ID after
 * lastSubscriptionId. FillParameters fills the message parameters once, and one BXCommand send is
 * made per row with that row's recipient and site. When a batch comes back full, Send saves a
 * scheduler agent. The agent's SendEmailExecutor rebuilds this object from the saved post ID, URL,
 * last subscription ID and batch size, calls Send again, and deletes the agent, so the chain goes
 * on until a batch comes back short.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Nordenex.CommunicationUtility;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using System.Collections;
using Nordenex.DataTypes;

namespace Nordenex.Forum
{
	/// <summary>
	/// Sends new post notifications to forum subscribers
	/// </summary>
	public class BXForumNewPostEmail
	{
		#region Constructors

		public BXForumNewPostEmail(BXForumPost post)
		{
			if(post == null) throw new ArgumentNullException("post");
			this.post = post;
		}

		/// <summary>
		/// Loads the post with its forum, topic and author joined; when no post matches the ID,
		/// post stays null and Send returns without doing anything.
		/// </summary>
		public BXForumNewPostEmail(int postId)
		{
			// read post
			BXFilter filter = new BXFilter
			(
				new BXFilterItem(BXEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>.Fields.Id, BXSqlFilterOperators.Equal, postId)
			);
			BXForumPostCollection postColl = BXEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>.GetList(
				filter, null, new BXSelectAdd(
					BXEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>.Fields.Forum,
					BXEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>.Fields.Topic,
					BXEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>.Fields.Author)
				);

			if(postColl.Count == 1)
			{
				post = postColl[0];
			}
		}

		#endregion

		#region Fields and properties

		private BXForumPost post;
		private string postUrl;
		/// <summary>
		/// Default batch size; the executor falls back to the same 50 when its saved parameter is
		/// missing.
		/// </summary>
		private int maxEmailsPerStep = 50;
		private BXParamsBag<object> parameters;
		private int lastSubscriptionId;

		/// <summary>
		/// New post
		/// </summary>
		public BXForumPost Post
		{
			get
			{
				return post;
			}
		}

		/// <summary>
		/// Post URL
		/// </summary>
		public string PostUrl
		{
			get
			{
				return postUrl;
			}
			set
			{
				postUrl = value;
			}
		}

		/// <summary>
		/// Max emails processed per step. Others will be dispatched by an agent.
		/// </summary>
		public int MaxEmailsPerStep
		{
			get
			{
				// Clamped to at least 1, so zero or negative values give batches of one row; the
				// clamped value is used for the SQL TOP and saved into the agent.
				return Math.Max(1, maxEmailsPerStep);
			}
			set
			{
				maxEmailsPerStep = value;
			}
		}

		/// <summary>
		/// Last processed subscription id
		/// </summary>
		public int LastSubscriptionId
		{
			get
			{
				return lastSubscriptionId;
			}
			// Internal so the scheduler executor can set the point from which a resumed run
			// continues.
			internal set
			{
				lastSubscriptionId = value;
			}
		}


		#endregion

		#region Public methods
		public void Send()
		{
			// Nothing is sent for a missing post, forum or topic, or for an inactive forum.
			if ((null == post) || (null == post.Forum) || (null == post.Topic) || (!post.Forum.Active))
			{
				return;
			}

			string[] permissions;
			// An unapproved topic or post adds the approve operation; with the HAVING clause in
			// the query, only subscribers who hold every listed operation receive it.
			if (!post.Topic.Approved || !post.Approved)
			{
				permissions = new string[]{ "ForumPublicRead", "ForumSubscriptionManage", "ForumTopicApprove" };
			}
			else
			{
				permissions = new string[]{ "ForumPublicRead", "ForumSubscriptionManage" };
			}

			using(var cmd = new BXSqlCommand())
			{
				// The first post of a topic is treated as a new topic, which changes which
				// subscriptions the query matches.
				cmd.CommandText = GetSqlCommandText(post, permissions,
					(post.Id == post.Topic.FirstPostId) ? BXForumNewPostEmailType.NewTopic : BXForumNewPostEmailType.NewPost, lastSubscriptionId);

				using(var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SequentialAccess))
				{
					var cmdEmail = new BXCommand("Nordenex.Forum.ForumNewPost");
					FillParameters(cmdEmail.Parameters);

					// Counts rows read, not emails sent. The query returns at most
					// MaxEmailsPerStep rows, so the counter reaches zero only for a full batch: 50
					// rows at a batch size of 50 leave 0 and an agent is scheduled, while 30 rows
					// leave 20 and the chain stops.
					int sentEmailsCount = MaxEmailsPerStep;
					while (reader.Read())
					{
						sentEmailsCount--;
						if (reader.IsDBNull(0))
							continue;

						// Rows are ordered by ascending ID, so after the loop this holds the
						// highest ID read, which is the resume point passed to the agent.
						lastSubscriptionId = reader.GetInt32(0);

						if (reader.IsDBNull(1))
							continue;

						// The same command and parameter bag are reused for every row; only
						// recipient and site are overwritten per row.
						cmdEmail.Parameters["EmailTo"] = reader.GetStringRaw(1);
						if (reader.IsDBNull(2))
							continue;

						cmdEmail.Parameters["@site"] = reader.GetStringRaw(2);
						// Cleared before each send so every send starts with an empty result
						// dictionary.
						cmdEmail.CommandResultDictionary.Clear();

						cmdEmail.Send();
					}

					if (sentEmailsCount <= 0)
					{
						// email count exceeded, spawn an agent to process emails
						var agent = new BXSchedulerAgent();
						// The post ID and the last subscription ID in the name keep each batch's
						// agent distinct.
						agent.Name = "BXForumNewEmail-" + post.Id + "-" + lastSubscriptionId;
						agent.SetClassNameAndAssembly(typeof(SendEmailExecutor));
						agent.Parameters.Add("PostId", post.Id);
						agent.Parameters.Add("PostUrl", postUrl);
						agent.Parameters.Add("LastSubscriptionId", lastSubscriptionId);
						agent.Parameters.Add("MaxEmailsPerStep", MaxEmailsPerStep);
						// The next batch starts about ten seconds later; the executor deletes its
						// agent after one run, so each agent covers one batch.
						agent.StartTime = DateTime.Now.AddSeconds(10);
						agent.Period = TimeSpan.FromMinutes(1.5);

						agent.Save();
					}
				}
			}
		}

		#endregion

		#region Private methods
		/// <summary>
		/// Puts the post, topic and forum values that every recipient's message shares into the
		/// bag. Names are decoded through the post's text encoder.
		/// </summary>
		private void FillParameters(BXParamsBag<object> parameters)
		{
			parameters["PostId"] = post.Id;
			parameters["PostDate"] = post.DateCreate.ToString("g");
			parameters["PostDateFull"] = post.DateCreate;
			parameters["PostAuthorName"] = post.TextEncoder.Decode(post.AuthorName);
			parameters["PostAuthorId"] = post.AuthorId;
			string content = post.Post.Trim();
			// With BBCode allowed, the plain-text body has its tags converted to text and the HTML
			// body is rendered with images enabled and a MaxWordLength of 0; otherwise both bodies
			// get the same trimmed raw content.
			if (post.Forum.AllowBBCode)
			{
				parameters["PostContentText"] = BXEmailBBCodeProcessor.BBCodeToText(content);
				BXForumPostChain chain = new BXForumPostChain();
				chain.MaxWordLength = 0;
				chain.EnableImages = true;
				parameters["PostContentHtml"] = chain.Process(content);
			}
			else
			{
				parameters["PostContentText"] = parameters["PostContentHtml"] = content;
			}
			parameters["TopicId"] = post.Topic.Id;
			parameters["TopicName"] = post.TextEncoder.Decode(post.Topic.Name);
			parameters["TopicDescription"] = post.TextEncoder.Decode(post.Topic.Description);
			parameters["TopicStarterId"] = post.Topic.AuthorId;
			parameters["TopicStarterName"] = post.TextEncoder.Decode(post.Topic.AuthorName);
			parameters["ForumId"] = post.Forum.Id;
			parameters["ForumName"] = post.TextEncoder.Decode(post.Forum.Name);
			parameters["ForumCode"] = post.TextEncoder.Decode(post.Forum.Code);
			// A null URL becomes an empty string, so the parameter is never null.
			parameters["PostUrl"] = postUrl ?? string.Empty;
		}

		/// <summary>
		/// Build the SQL command string to get emails.
		///</summary>
		private string GetSqlCommandText(BXForumPost post, IEnumerable<string> permissions, BXForumNewPostEmailType type, int lastSubscrId)
		{
			// find permission & user group IDs
			int permissionsCount = 0;
			// Turns permission names into operation IDs. Names that GetByName cannot find are
			// skipped and not counted, so when none resolve, the query has no role join and no
			// permission filter.
			System.Text.StringBuilder sbPermissions = new System.Text.StringBuilder();
			foreach (var perm in permissions)
			{
				BXRoleOperation op = BXRoleOperationManager.GetByName(perm);
				if (op != null)
				{
					permissionsCount++;
					if (sbPermissions.Length > 0) sbPermissions.Append(",");
					sbPermissions.Append(op.OperationId);
				}
			}

			System.Text.StringBuilder sb = new System.Text.StringBuilder(1000);
			// The inner select groups by email and site and keeps MAX(FS.ID), so an address gets
			// one row per site even when several subscriptions match. The UIR union also joins
			// every user under roles 2 and 3 with no activity window.
			sb.AppendFormat(@"
				SELECT 
					TOP {0} * FROM (SELECT MAX(FS.ID) AS ID, U.Email, FS.SiteId
				FROM 
					b_ForumSubscription FS

				INNER JOIN b_Users U ON (FS.SubscriberId = U.ID)
				INNER JOIN 
				(
					SELECT UserID, RoleID, ActiveFrom, ActiveTo FROM b_UsersInRoles
					UNION SELECT ID, 2, NULL, NULL FROM b_Users
					UNION SELECT ID, 3, NULL, NULL FROM b_Users
				) UIR
					ON (UIR.UserId = U.ID)
			", this.MaxEmailsPerStep);

			if (permissionsCount > 0)
			{
				sb.Append("INNER JOIN b_RolesOperationsCache RC ON (UIR.RoleId = RC.RoleId)");
			}

			sb.Append(" WHERE");
			// On a resumed run, only subscriptions after the last processed ID are read.
			if (lastSubscrId > 0)
			{
				sb.AppendFormat(" FS.ID > {0} AND", lastSubscrId);
			}
			sb.AppendFormat(" U.IsApproved = 1 AND FS.ForumId = {0}", post.ForumId);

			// The author's own subscriptions are dropped unless the author opted in; a post with
			// no Author loaded gets no exclusion.
			if (post.Author != null && !post.Author.OwnPostNotification)
			{
				sb.AppendFormat(" AND FS.SubscriberId != {0}", post.Author.Id);
			}

			// A new post matches subscriptions to its topic or to the whole forum (TopicId 0) that
			// have OnlyTopic = 0; a new topic matches forum-wide subscriptions only.
			if (type == BXForumNewPostEmailType.NewPost)
			{
				sb.AppendFormat(" AND FS.TopicId IN ({0}, 0) AND FS.OnlyTopic = 0", post.TopicId);
			}
			else
			{
				sb.Append(" AND FS.TopicId IN (0)");
			}
			if (permissionsCount > 0)
			{
				// A role operation counts when it is a global cache entry (empty ExternalID and
				// ModuleID) or an entry for this forum under module 'forum', and the role
				// membership is inside its ActiveFrom/ActiveTo window.
				sb.AppendFormat(@"
				 AND RC.OperationID IN ({0}) AND ((RC.ExternalID = '' AND RC.ModuleID = '') OR (RC.ExternalID = '{1}' AND RC.ModuleID = 'forum')) AND 
				(UIR.ActiveFrom IS NULL OR UIR.ActiveFrom <= GETDATE()) AND (UIR.ActiveTo IS NULL OR UIR.ActiveTo >= GETDATE())", sbPermissions, post.ForumId);
			}

			sb.Append(" GROUP BY U.Email, FS.SiteId");
			// With, for example, three resolved operations, a subscriber's grouped rows must cover
			// three distinct operation IDs; with a single operation, the WHERE filter alone
			// suffices.
			if (permissionsCount > 1)
			{
				sb.AppendFormat(" HAVING COUNT(DISTINCT operationId)={0}", permissionsCount);
			}


			if (post.AuthorId != 1)	// admin is not included in the list above, so we include his subscriptions manually
			{
				// This branch applies only the forum, resume and topic-type filters, with no
				// approval, permission or author checks. UNION drops rows duplicated by the first
				// branch.
				sb.AppendFormat(@"
				UNION
					
				SELECT 
					FS.ID, U.Email, FS.SiteId 
				FROM 
					b_ForumSubscription FS 
				INNER JOIN b_Users U ON (FS.SubscriberId = U.ID)
				WHERE 
					FS.ForumId = {0} AND FS.SubscriberId = 1", post.ForumId);

				if (lastSubscrId > 0)
				{
					sb.AppendFormat(" AND FS.ID > {0}", lastSubscrId);
				}

				if (type == BXForumNewPostEmailType.NewPost)
				{
					sb.AppendFormat(" AND FS.TopicId IN ({0}, 0) AND FS.OnlyTopic = 0", post.TopicId);
				}
				else
				{
					sb.Append(" AND FS.TopicId IN (0)");
				}
			}
			// The outer ascending order by ID is what makes lastSubscriptionId a valid resume
			// point.
			sb.Append(") R ORDER BY ID ASC");

			return sb.ToString();
		}
		#endregion

		/// <summary>
		/// Sends pending new post notifications
		/// </summary>
		public class SendEmailExecutor : IBXAgentExecutor
		{
			/// <summary>
			/// Reloads the post with forum and topic and resumes sending only when a positive last
			/// subscription ID was saved. In every case it deletes its own agent and returns false.
			/// </summary>
			public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
			{
				object postId;
				if (parameters != null && parameters.TryGetValue("PostId", out postId))
				{
					BXFilter filter = new BXFilter
					(
						new BXFilterItem(BXEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>.Fields.Id, BXSqlFilterOperators.Equal, postId)
					);
					BXForumPostCollection postColl = BXEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>.GetList(
						filter, null, new BXSelectAdd(
							BXEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>.Fields.Forum,
							BXEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>.Fields.Topic)
					);

					int lastSubscriptionId = parameters.GetInt("LastSubscriptionId",0);
					// A missing post or a zero resume point ends the chain without sending.
					if (postColl.Count == 1 && lastSubscriptionId > 0)
					{
						var email = new BXForumNewPostEmail(postColl[0])
						{
							PostUrl = parameters.GetString("PostUrl", string.Empty),
							LastSubscriptionId = lastSubscriptionId,
							MaxEmailsPerStep = parameters.GetInt("MaxEmailsPerStep", 50)
						};
						email.Send();
					}
				}

				agent.Delete();
				return false;
			}
		}
	}
}
