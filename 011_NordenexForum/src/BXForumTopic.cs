/*
 * Stores and loads forum topics as rows of b_ForumTopic through the nested Scheme, and keeps
 * related data in step when a topic changes. Properties read and write the base class's value
 * dictionary; text properties are encoded on read but stored raw. On create, delete and update,
 * overridden hooks refresh forum statistics, remove or update posts, subscriptions and link topics
 * (rows whose MovedTo points here), and add or remove search index entries in the same
 * transaction. Update first loads the stored row into oldTopic, which the later update hooks
 * compare against; on delete, DeleteAdditionalEntities collects post authors into synchUserIds for
 * DoDelete. CreateIfNeed finds or creates a topic keyed by forum plus a custom property value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;
using Nordenex.DataLayer;
using Nordenex;
using Nordenex.Services.Text;
using System.Security.Cryptography;
using Nordenex.Modules;

namespace Nordenex.Forum
{
	public class BXForumTopic : BXEntity<BXForumTopic, BXForumTopicCollection, BXForumTopic.Scheme>
	{
		/// <summary>
		/// Author ids of the topic's posts. DeleteAdditionalEntities captures them before the posts
		/// are deleted, and DoDelete hands them to BXForum.SynchronizeUsers. The field stays null
		/// if that step did not run.
		/// </summary>
		private ICollection<string> synchUserIds;

		#region Constructors
		public BXForumTopic()
		{
		}

		public BXForumTopic(string topicName, int forumId, string authorName)
		{
			this.Name = topicName;
			this.ForumId = forumId;
			this.AuthorName = authorName;
		}

		/// <summary>
		/// Works like the three-argument constructor but passes the encoder to the base class, so
		/// the encoding getters use it.
		/// </summary>
		public BXForumTopic(string topicName, int forumId, string authorName, IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
			this.Name = topicName;
			this.ForumId = forumId;
			this.AuthorName = authorName;
		}
		#endregion

		/// <summary>
		/// Gets the main module identifier.
		/// Every module entity must override this property.
		/// </summary>
		/// <returns>Module identifier.</returns>
		public override string ModuleId
		{
			get { return BXForumModuleConfiguration.Id; }
		}

		/// <summary>
		/// Gets the entity identifier.
		/// Every particular entity must override this property.
		/// </summary>
		/// <returns>Entity identifier.</returns>
		public override string EntityId
		{
			get { return "ForumTopic"; }
		}

		/// <summary>
		/// Both custom-field keys return the same forum-topic key whatever id is given, so every
		/// topic shares one set of custom fields.
		/// </summary>
		protected override string CustomFieldsKey
		{
			get { return BXForumModuleConfiguration.TopicCustomFieldEntityId; }
		}

		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return BXForumModuleConfiguration.TopicCustomFieldEntityId;
		}

		#region Current object properties getters/setters
		public int Id
		{
			get { return this.GetValue<int>("ID"); }
			set { this.SetValue("ID", value); }
		}

		public int ForumId
		{
			get { return this.GetValue<int>("ForumId"); }
			set
			{
				// The cached "Forum" entry is dropped before the new id is stored, so the Forum
				// property does not return the forum loaded for the previous id. The other id
				// setters below do the same for their joined entries.
				this.values.Remove("Forum");
				this.SetValue("ForumId", value);
			}
		}

		public BXForum Forum
		{
			get { return this.GetJoinedEntity<BXForum, BXForumCollection, BXForum.Scheme>("Forum", "Forum", "ForumId"); }
		}

		public string Name
		{
			// The getter returns encoded text for output. Code that needs the raw stored text
			// reads GetValue or decodes the result, as CreateLink and UpdateAdditionalEntities do.
			get { return this.TextEncoder.Encode(this.GetValue<string>("Name")); }
			set { this.SetValue("Name", value); }
		}

		public string Description
		{
			get { return this.TextEncoder.Encode(this.GetValue<string>("Description")); }
			set { this.SetValue("Description", value); }
		}

		/// <summary>
		/// Replies and QueuedReplies have no setter in this class, so they can only be read here.
		/// </summary>
		public int Replies
		{
			get { return this.GetValue<int>("Replies"); }
		}

		public int QueuedReplies
		{
			get { return this.GetValue<int>("QueuedReplies"); }
		}

		public long Views
		{
			get { return this.GetValue<long>("Views"); }
			set { this.SetValue("Views", value); }
		}

		public DateTime DateCreate
		{
			get { return this.GetValue<DateTime>("DateCreate"); }
			// DateTime.MinValue is stored as null to mark the date as unset. VerifyEntry then
			// fills in DateTime.Now for a new topic before it is saved.
			set { this.SetValue("DateCreate", (value != DateTime.MinValue) ? value : (object)null); }
		}

		public int AuthorId
		{
			get { return this.GetValue<int>("AuthorId"); }
			set
			{
				this.values.Remove("Author");
				this.SetValue("AuthorId", value);
			}
		}

		public BXForumUser Author
		{
			get
			{
				// An AuthorId of 0 or less means there is no registered author, and the topic is
				// named only by AuthorName.
				if (this.AuthorId <= 0)
					return null;

				object author;
				// A cached entry is returned at once. The cast yields null when the cache holds
				// the placeholder object written below.
				if (this.values.TryGetValue("Author", out author))
					return author as BXForumUser;

				BXForumUser user = null;
				// For a new or modified topic the joined data cannot be relied on, so the user is
				// loaded by id. Otherwise the joined row is used when the base class can resolve
				// it, with loading by id as the fallback.
				if (this.IsNew || this.IsDirty == true ||
					base.TryResolveSingleJoin<BXForumUser, BXForumUserCollection, BXForumUser.Scheme>("Author", ref user) == false)
				{
					if (this.AuthorId > 0)
						user = BXForumUser.GetById(this.AuthorId, TextEncoder);
				}

				// When no user was found, a plain object is stored. The next read then hits the
				// cache and returns null without another lookup.
				this.values["Author"] = user ?? new object();

				return user;
			}
		}

		public string AuthorName
		{
			get { return this.TextEncoder.Encode(this.GetValue<string>("AuthorName")); }
			set { this.SetValue("AuthorName", value); }
		}

		public bool Closed
		{
			get { return this.GetValue<bool>("Closed"); }
			set { this.SetValue("Closed", value); }
		}

        public bool Approved
        {
            get { return this.GetValue<bool>("Approved"); }
            set { this.SetValue("Approved", value); }
        }

		public int StickyIndex
		{
			get { return this.GetValue<int>("StickyIndex"); }
			set { this.SetValue("StickyIndex", value); }
		}
        
		public int MovedTo
		{
			get { return this.GetValue<int>("MovedTo"); }
			set
			{
				this.values.Remove("MovedToTopic");
				this.SetValue("MovedTo", value);
			}
		}

		public BXForumTopic MovedToTopic
		{
			get
			{
				// A MovedTo of 0 marks an ordinary topic. A positive value makes this row a link
				// to the topic with that id.
				if (MovedTo <= 0)
					return null;

				return base.GetJoinedEntity<BXForumTopic, BXForumTopicCollection, Scheme>("MovedToTopic",
					"MovedToTopic", "MovedTo");
			}
		}

		public long FirstPostId
		{
			get { return this.GetValue<long>("FirstPostId"); }
			set
			{
				this.values.Remove("FirstPost");
				this.SetValue("FirstPostId", value);
			}
		}

		public BXForumPost FirstPost
		{
			get
			{
				// A FirstPostId of 0, the column default, means there is no post yet. Null is
				// returned without a join lookup.
				if (this.FirstPostId <= 0L)
					return null;

				return base.GetJoinedEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>("FirstPost", "FirstPost", "FirstPostId");
			}
		}

		public long LastPostId
		{
			get { return this.GetValue<long>("LastPostId"); }
			set
			{
				this.values.Remove("LastPost");
				this.SetValue("LastPostId", value);
			}
		}

		public BXForumPost LastPost
		{
			get
			{
				if (this.LastPostId <= 0L)
					return null;

				return base.GetJoinedEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>("LastPost", "LastPost", "LastPostId");
			}
		}

		public DateTime LastPostDate
		{
			get { return this.GetValue<DateTime>("LastPostDate"); }
			set { this.SetValue("LastPostDate", value != DateTime.MinValue ? value : (object)null); }
		}

		public int LastPosterId
		{
			get { return this.GetValue<int>("LastPosterId"); }
			set { this.SetValue("LastPosterId", value); }
		}

		public string LastPosterName
		{
			get { return this.TextEncoder.Encode(this.GetValue<string>("LastPosterName")); }
			set { this.SetValue("LastPosterName", value); }
		}

		public string XmlId
		{
			get { return this.TextEncoder.Encode(this.GetValue<string>("XmlId")); }
			set { this.SetValue("XmlId", value); }
		}

		/// <summary>
		/// Creates a new topic as a link to the current.
		/// !Note: This instance must be committed into a database in case you want to see this topic in the forum.
		/// </summary>
		public BXForumTopic CreateLink(int forumId)
		{
			// The encoded getters are decoded before being passed to the setters, so the link
			// holds this topic's raw text rather than an encoded copy. MovedTo = this.Id ties the
			// link to this topic. Id, Views and the reply counts are not copied, and DateCreate is
			// left unset, so VerifyEntry stamps the link with the current time on save.
			return new BXForumTopic(this.TextEncoder.Decode(this.Name), forumId, this.TextEncoder.Decode(this.AuthorName), this.TextEncoder)
			{
				MovedTo = this.Id,
				Description = this.TextEncoder.Decode(this.Description),
				StickyIndex = this.StickyIndex,
				Closed = this.Closed,
                Approved = this.Approved,
                AuthorId = this.AuthorId,
				FirstPostId = this.FirstPostId,
				LastPostDate = this.LastPostDate,
				LastPostId = this.LastPostId,
				LastPosterName = this.TextEncoder.Decode(this.LastPosterName),
				LastPosterId = this.LastPosterId
			};
		}
		#endregion

		protected override void DoCreate(BXSqlTransactionHelper sql)
		{
			// The base insert runs first, so the row exists when the forum is synchronized in the
			// same transaction.
			base.DoCreate(sql);
			BXForum.SynchronizeForum(ForumId, sql.Connection, sql.Transaction);
		}

		/// <summary>
		/// Deletes the dependent entities.
		/// </summary>
		/// <param name="conn">An opened connection.</param>
		/// <param name="trans">A transaction.</param>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				cmd.Connection = conn;
				cmd.Transaction = trans;
				cmd.CommandType = CommandType.Text;
				// The SELECT comes before the DELETEs, so the distinct registered authors
				// (AuthorId > 0) are read while their posts still exist. The topic's subscriptions
				// and posts are then removed inside the caller's transaction.
				cmd.CommandText =
				@"
					SELECT DISTINCT AuthorId FROM b_ForumPost WHERE TopicId = @TopicId AND AuthorId > 0;
					DELETE FROM b_ForumSubscription WHERE TopicId = @TopicId;
					DELETE FROM b_ForumPost WHERE TopicId = @TopicId;
				";
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TopicId", SqlDbType.Int, this.Id));
				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					// The result set becomes synchUserIds, which DoDelete uses after the topic row
					// is gone.
					synchUserIds = BXForum.GetSynchronizedUsers(reader);
				}
			}
		}

		protected override void DoDelete(BXSqlTransactionHelper sql)
		{
			// The base delete runs first. Then the link topics pointing at this one (MovedTo = Id)
			// are listed and deleted, and each forum that held a link is synchronized so its data
			// no longer counts the link.
			base.DoDelete(sql);
			//delete links to this
			BXSqlCommand cmd = sql.Connection.CreateCommand();
			cmd.Transaction = sql.Transaction;
			cmd.CommandType = CommandType.Text;
			cmd.CommandText =
@"
	SELECT ForumId FROM b_ForumTopic WHERE MovedTo = @TopicId;
	DELETE FROM b_ForumTopic WHERE MovedTo = @TopicId;
";
			cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TopicId", SqlDbType.Int, this.Id));
			using (BXSqlDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					BXForum.SynchronizeForum((int)reader["ForumId"], sql.Connection, sql.Transaction);
				}
			}
			// The topic's own forum is synchronized next, followed by the post authors collected
			// by DeleteAdditionalEntities.
			BXForum.SynchronizeForum(this.ForumId, sql.Connection, sql.Transaction);
			if (synchUserIds != null)
							BXForum.SynchronizeUsers(synchUserIds, sql.Connection, sql.Transaction);

			// Search entries for this topic in its forum are removed last.
			BXForumTopic.DeleteSearchIndex(Id, ForumId, sql.Transaction);
		}

		/// <summary>
		/// Snapshot of the stored row that Update loads before base.Update.
		/// UpdateAdditionalEntities and DoUpdate compare the new values against it, so they depend
		/// on that load having happened.
		/// </summary>
		private BXForumTopic oldTopic;

		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// The stored row is read by Id within the same transaction. If no row exists, an
			// ArgumentException with the localized not-found message is thrown before anything is
			// written.
			BXQueryParams qp = new BXQueryParams(); qp.Transaction = trans;
			BXForumTopicCollection topics = BXForumTopic.GetList(new BXFilter(new BXFilterItem(Fields.Id, BXSqlFilterOperators.Equal, this.Id)), null, null, qp);
			oldTopic = topics.Count > 0 ? topics[0] : null;
			if (oldTopic == null)
				throw new ArgumentException(BXForumModule.GetMessage("Topic.Error.NotFound"));
			base.Update(conn, trans);
		}

		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// One command runs every statement, and its parameters accumulate. @TopicId and
			// @ForumId are added once and serve each query, while @Approved, @FirstPostId and
			// @Name are added only when their branch runs.
			using (BXSqlCommand cmd = conn.CreateCommand())
			{
				cmd.Transaction = trans;
				cmd.CommandType = CommandType.Text;
				cmd.AddParameter("@TopicId", SqlDbType.Int, this.Id);
				cmd.AddParameter("@ForumId", SqlDbType.Int, this.ForumId);
				//if post.forumId <> topic.forumId; then correct post and subscription entries
				if (this.ForumId != oldTopic.ForumId)
				{
					//we're moving topic to another forum. Index content will be moved later
					cmd.CommandText =
						@"
UPDATE b_ForumPost SET ForumId = @ForumId WHERE TopicId = @TopicId;
UPDATE b_ForumSubscription SET ForumId = @ForumId WHERE TopicId = @TopicId;
";
					// After this runs, the topic's posts and subscriptions carry the new forum id,
					// matching the topic row.
					cmd.ExecuteNonQuery();
				}
				//change topic's approval state
				if (this.Approved != oldTopic.Approved)
				{
					cmd.AddParameter("@Approved", SqlDbType.Bit, this.Approved);
					// Only the first post takes the topic's approval state; other posts keep their
					// own flags. Link topics (MovedTo = Id) take the new flag as well.
					if (this.FirstPostId > 0)
					{
						cmd.AddParameter("@FirstPostId", SqlDbType.BigInt, this.FirstPostId);
						cmd.CommandText = "UPDATE b_ForumPost SET Approved = @Approved WHERE TopicId = @TopicId AND ID = @FirstPostId";
						cmd.ExecuteNonQuery();
					}
					cmd.CommandText = "UPDATE b_ForumTopic SET Approved = @Approved WHERE MovedTo = @TopicId";
					cmd.ExecuteNonQuery();
				}
				// Both names are compared in encoded form, since both come from the getter. The
				// links receive the raw stored name through GetValue, which is the same form the
				// setter stores.
				if (String.Equals(this.Name, oldTopic.Name, StringComparison.CurrentCulture) == false)
				{
					SqlParameter par = new SqlParameter("@Name", SqlDbType.NVarChar, 255);
					par.Value = this.GetValue<string>("Name");
					cmd.Parameters.Add(par);
					cmd.CommandText = "UPDATE b_ForumTopic SET Name = @Name WHERE MovedTo = @TopicId";
					cmd.ExecuteNonQuery();
				}
			}
		}

		protected override void DoUpdate(BXSqlTransactionHelper sql)
		{
			base.DoUpdate(sql);
			bool forumOrApproveChanged = false, unindex = false;
			// Paging from 0 with a size of 1 limits each lookup to one row. The same query
			// parameters are reused for the forum lookup and the first-post lookup.
			BXQueryParams qp = new BXQueryParams(new BXPagingOptions(0, 1)); qp.Transaction = sql.Transaction;
			if (ForumId != oldTopic.ForumId)
			{
				BXForumCollection forums = BXForum.GetList(new BXFilter(new BXFilterItem(BXForum.Fields.Id, BXSqlFilterOperators.Equal, ForumId)), null, null, qp);
				// If the target forum cannot be found, the method returns right after
				// base.DoUpdate, so forum synchronization and index work are skipped.
				if (forums.Count == 0)
					return;
				BXForum forum = forums[0];
				if (forum == null) return;
				forumOrApproveChanged = true;
				// Moving into a forum whose IndexContent is off marks the topic for removal from
				// the index.
				unindex = forum.IndexContent == false;
				//update forum info and statistic data
				BXForum.SynchronizeForum(oldTopic.ForumId, sql.Connection, sql.Transaction);
			}
			if (Approved != oldTopic.Approved)
			{
				//When topic is unapproved we need to remove index
				forumOrApproveChanged = true;
				// If only approval changed, from true to false, unindex becomes true and the index
				// entries are removed. A change from false to true leaves unindex false, and the
				// branch below re-indexes the topic.
				unindex = unindex == false && Approved == false;
			}
			if (forumOrApproveChanged)
			{
				// The current forum is synchronized whenever its set of topics or their approval
				// may have changed.
				BXForum.SynchronizeForum(ForumId, sql.Connection, sql.Transaction);
			}

			if (unindex == true)
			{
				//moved to forum with indexation disabled. Remove index
				BXForumTopic.DeleteSearchIndex(Id, oldTopic.ForumId, sql.Transaction);
			}
			else if ((this.ForumId != oldTopic.ForumId) || (this.Approved != oldTopic.Approved)
				|| (String.Equals(this.Name, oldTopic.Name, StringComparison.CurrentCulture) == false))
			{
				//topic name is stored in post index. Re-index
				// The entries of a moved topic are kept under the board it left: they go first.
				if (this.ForumId != oldTopic.ForumId)
					BXForumTopic.DeleteSearchIndex(Id, oldTopic.ForumId, sql.Transaction);
				// IndexTopic writes nothing for an unapproved topic. Otherwise it indexes each
				// approved post of the topic again.
				BXForumTopic.IndexTopic(this, sql.Transaction);
			}
			else if (String.Equals(this.Description, oldTopic.Description, StringComparison.CurrentCulture) == false)
			{
				//topic description was changed and it is stored in topic index
				BXForumPostCollection posts = BXForumPost.GetList(new BXFilter(new BXFilterItem(BXForumPost.Fields.Id, BXSqlFilterOperators.Equal, FirstPostId)), null, null, qp);
				BXForumPost firstPost = posts.Count > 0 ? posts[0] : null;
				BXForumPost.IndexContent(firstPost, this, null, null, sql.Transaction);
			}
		}

		public static void IndexTopic(BXForumTopic topic, BXSqlTransaction tran)
		{
			// A null or unapproved topic is skipped. For an approved topic, only its approved
			// posts are loaded, and one BXForumIndexingCache instance is passed to every
			// IndexContent call.
			if ((topic == null) || (topic.Approved == false))
				return;
			using (BXSqlTransactionHelper sql = new BXSqlTransactionHelper(tran))
			{
				BXQueryParams qp = new BXQueryParams(); qp.Transaction = sql.Transaction;
				//only approved topics are indexed
				BXForumPostCollection posts = BXForumPost.GetList(new BXFilter(
					new BXFilterItem(BXForumPost.Fields.TopicId, BXSqlFilterOperators.Equal, topic.Id),
					new BXFilterItem(BXForumPost.Fields.Approved, BXSqlFilterOperators.Equal, true)),
					null, null, qp);

				BXForumIndexingCache cache = new BXForumIndexingCache(null, sql.Transaction);
				foreach (BXForumPost post in posts)
				{
					BXForumPost.IndexContent(post, topic, cache, null, sql.Transaction);
				}
			}
		}

		public static void IndexTopic(BXForumTopic topic)
		{
			// Runs the same indexing without passing a transaction.
			BXForumTopic.IndexTopic(topic, null);
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// Only a new row with no explicit date gets DateTime.Now. An update keeps the stored
			// date.
			if (IsNew == true && DateCreate == DateTime.MinValue)
				DateCreate = DateTime.Now;
			return base.VerifyEntry();
		}

		public static void DeleteSearchIndex(int topicId, int forumId, BXSqlTransaction tran)
		{
			// A topicId of 0 or less throws before anything is sent. The command carries the forum
			// module id and the topic id as param1. When forumId is 0 or less, itemGroup is left
			// out, so entries are matched by topic alone. The transaction is added only when one
			// is given.
			if (topicId <= 0) throw new ArgumentOutOfRangeException("topicId");
			//delete from all
			BXCommand command = new BXCommand("Nordenex.Search.DeleteContent");
			command.ClearP();
			command.AddP("moduleId", BXForumModuleConfiguration.Id);
			if (forumId > 0)
				command.AddP("itemGroup", forumId);
			command.AddP("param1", topicId);
			if (tran != null)
				command.AddP("sqlTransaction", tran);
			command.Send();
		}

		public static void DeleteSearchIndex(int topicId, int forumId)
		{
			BXForumTopic.DeleteSearchIndex(topicId, forumId, null);
		}

		/// <summary>
		/// Increases topic's number of views
		/// </summary>
		public static void IncrementViews(int topicId)
		{
			// Views are raised through a stored procedure rather than the Views setter, so the
			// count changes without the entity being loaded and saved. No transaction is attached.
			if (topicId <= 0) throw new ArgumentException("Must be greater than zero!", "topicId");

			using(BXSqlCommand cmd = new BXSqlCommand("ForumTopic_IncrementViews", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@TopicId", SqlDbType.Int, topicId);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Returns number of topics in which passed user participated
		/// </summary>
		/// <param name="forumIds">List of forums for filtration. Empty if no need to limit.</param>
		public static int GetCountWhereAuthorParticipated(int authorId, int[] forumIds, BXSqlTransaction trans)
		{
			int result;
			using (BXSqlCommand cmd = new BXSqlCommand().InTransaction(trans))
			{
				cmd.CommandType = CommandType.Text;
				StringBuilder sqlText = new StringBuilder();
				// Counts distinct topics where the author has at least one approved post and the
				// topic itself is approved.
				sqlText.Append("select count(distinct TopicId) from b_ForumPost post join b_ForumTopic topic ")
					.Append("on topic.ID = post.TopicId where post.AuthorId = @AuthorId and post.approved = 1")
					.Append(" and topic.approved = 1");
				// Forum ids are written into the SQL as integers. For example, {3, 7, 9}: the loop
				// appends "3," and "7,", then "9)" gives "in (3,7,9)". With {5} the loop is
				// skipped, giving "in (5)". An empty array adds no forum condition. Length is
				// read, so forumIds is required.
				if (forumIds.Length > 0)
				{
					sqlText.Append(" and post.ForumId in (");
					if (forumIds.Length > 1)
					{
						for (int i = 0; i < forumIds.Length - 1; i++)
						{
							sqlText.Append(forumIds[i].ToString()).Append(",");
						}
					}
					sqlText.Append(forumIds[forumIds.Length - 1]).Append(")");
				}
				cmd.CommandText = sqlText.ToString();
				cmd.PushParam("@AuthorId", SqlDbType.Int, authorId);
				result = (int)cmd.ExecuteScalar();
			}
			return result;
		}

		/// <summary>
		/// Shared by every call in this process. It serializes the create part of CreateIfNeed;
		/// lookups done by other processes are not covered.
		/// </summary>
		private static readonly object createIfNeedLock = new object();

		/// <summary>
		/// Creates the new topic if need. The topic is defined by the pair "forum" + "property" => "unique property value".
		/// </summary>
		/// <param name="identityingData">An identifying data. Must contains parameters such as "forumId", "customPropertyName", "customPropertyTypeId" and "customPropertyValue".</param>
		/// <param name="topic">If function returns TRUE then it contains a new topic, otherwise - a topic that already exists.</param>
		/// <param name="data">Data for a new forum topic.</param>
		/// <returns>Returns TRUE if a new topic was created, FALSE - otherwise.</returns>
		public static bool CreateIfNeed(IDictionary<string, object> identityingData, IDictionary<string, object> data, out BXForumTopic topic)
		{
			if (identityingData == null)
				throw new ArgumentNullException("identityingData");

			int forumId = 0;
			string customPropertyName = null, customPropertyTypeId = null;
			object customPropertyValue = null;
			object tvalue;

			// A missing key leaves its default, which fails the check below. A value of the wrong
			// type throws InvalidCastException from its cast.
			if (identityingData.TryGetValue("forumId", out tvalue)) forumId = (int)tvalue;
			if (identityingData.TryGetValue("customPropertyName", out tvalue)) customPropertyName = (string)tvalue;
			if (identityingData.TryGetValue("customPropertyTypeId", out tvalue)) customPropertyTypeId = (string)tvalue;
			identityingData.TryGetValue("customPropertyValue", out customPropertyValue);

			// forumId must be positive, the property name and type id non-empty, and the value
			// non-null.
			if (forumId <= 0 || string.IsNullOrEmpty(customPropertyName) ||
				string.IsNullOrEmpty(customPropertyTypeId) || customPropertyValue == null)
				throw new ArgumentException("Is invalid", "identityingPropertyData");

			//Initialization
			topic = null;
			string entityKey = BXForumTopic.GetCustomFieldsKey();
			BXCustomField bField;

            //Get custom property data
            BXForumTopicCollection topics;
			// The first search runs without the lock and only when the custom field already
			// exists. Without the field no topic can hold the value, so the lookup is skipped.
			if (BXCustomField.GetEntityFields(entityKey).TryGetValue(customPropertyName, out bField))
			{
				//Try search the topic by the parameters
				topics = BXForumTopic.GetList(new BXFilter(
					new BXFilterItem(BXForumTopic.Fields.ForumId, BXSqlFilterOperators.Equal, forumId),
					new BXFilterItem(BXForumTopic.Fields.CustomFields.DefaultFields.GetFieldByKey(customPropertyName),
						BXSqlFilterOperators.Equal, customPropertyValue)), null);
				if (topics.Count > 0)
				{
					topic = topics[0];
					return false;
				}
			}

			// creating
			lock (BXForumTopic.createIfNeedLock)
			{
				// Inside the lock the field and topic are checked again, because another caller
				// may have created either one after the unlocked check. A missing field is created
				// and saved here, and topic stays null since no topic can carry the value yet.
				if (!BXCustomField.GetEntityFields(entityKey).TryGetValue(customPropertyName, out bField))
				{
					bField = new BXCustomField(entityKey, customPropertyName, customPropertyTypeId);
					bField.Save();
				}
				else
				{
					topics = BXForumTopic.GetList(new BXFilter(
							new BXFilterItem(BXForumTopic.Fields.ForumId, BXSqlFilterOperators.Equal, forumId),
							new BXFilterItem(BXForumTopic.Fields.CustomFields.DefaultFields.GetFieldByKey(customPropertyName),
								BXSqlFilterOperators.Equal, customPropertyValue)), null);
					if (topics.Count > 0)
					{
						topic = topics[0];
					}
				}

				if (topic != null)
					return false;

				// The defaults "[unnamed]" and "[Guest]", and an authorId of 0, apply when data is
				// null or lacks the key.
				string name = "[unnamed]";
				if (data != null && data.TryGetValue("name", out tvalue))
					name = (string)tvalue;

				int authorId = 0;
				if (data != null && data.TryGetValue("authorId", out tvalue))
					authorId = (int)tvalue;

				string authorName = "[Guest]";
				if (data != null && data.TryGetValue("authorName", out tvalue))
					authorName = (string)tvalue;

				// The empty author name given to the constructor is replaced below. The custom
				// property value is set before Save, so later calls can find this topic by it.
				topic = new BXForumTopic(name, forumId, string.Empty);
				topic.CustomPublicValues[customPropertyName] = customPropertyValue;
				topic.AuthorId = authorId;
				topic.AuthorName = authorName;
				topic.Save();

				string firstPostText = null;
				if (data != null && data.TryGetValue("firstPostText", out tvalue))
					firstPostText = (string)tvalue;

				// The topic is reloaded after the first post so that its post links and
				// counters reflect the new post.
				if (firstPostText != null)
				{
					// The post takes the topic's forum and Id, so it can only be built after
					// topic.Save has assigned the Id.
					BXForumPost post = new BXForumPost()
					{
						Post = firstPostText,
						ForumId = topic.ForumId,
						TopicId = topic.Id,
						AuthorId = authorId,
						AuthorName = authorName
					};

					post.Save();

					topic = BXForumTopic.GetById(topic.Id);
				}

				return true;
			}
		}
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Joined entities get their own aliases (TF, TFP, TLP, MT, TA), so one query can
				// join the forum, both posts, the target topic and the author alongside FT.
				SetTable("b_ForumTopic", "FT");

				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("ForumId", new BXTableField("ForumId", SqlDbType.Int, false));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
				AddField("Description", new BXTableField("Description", SqlDbType.NVarChar, 255, true));
				AddField("Replies", new BXTableField("Replies", SqlDbType.Int, false, 0));
				AddField("QueuedReplies", new BXTableField("QueuedReplies", SqlDbType.Int, false, 0));
				AddField("Views", new BXTableField("Views", SqlDbType.BigInt, false, 0L));
				AddField("DateCreate", new BXTableField("DateCreate", SqlDbType.DateTime, false));
				AddField("AuthorId", new BXTableField("AuthorId", SqlDbType.Int, false, 0));
				AddField("AuthorName", new BXTableField("AuthorName", SqlDbType.NVarChar, 256, false));
				AddField("Closed", new BXTableField("Closed", SqlDbType.Bit, false, false));
				AddField("Approved", new BXTableField("Approved", SqlDbType.Bit, false, true));
				AddField("StickyIndex", new BXTableField("StickyIndex", SqlDbType.Int, false, 0));
				AddField("MovedTo", new BXTableField("MovedTo", SqlDbType.Int, false, 0));
				AddField("FirstPostId", new BXTableField("FirstPostId", SqlDbType.BigInt, false, 0L));
				AddField("LastPostId", new BXTableField("LastPostId", SqlDbType.BigInt, false, 0L));
				AddField("LastPostDate", new BXTableField("LastPostDate", SqlDbType.DateTime, true));
				AddField("LastPosterId", new BXTableField("LastPosterId", SqlDbType.Int, false, 0));
				AddField("LastPosterName", new BXTableField("LastPosterName", SqlDbType.NVarChar, 255, true));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 255, true));

				AddField("Forum", new BXSchemeField("Forum", typeof(BXForum), new BXSchemeField.BXAssignField(SelectField("ForumId"), "ID", "TF", false))); //TopicForum
				// Left joins keep a topic in the results when FirstPostId, LastPostId, MovedTo or
				// AuthorId is 0 and no row matches. The Forum join gives no join type.
				AddField("FirstPost", new BXSchemeField("FirstPost", typeof(BXForumPost), new BXSchemeField.BXAssignField(SelectField("FirstPostId"), "ID", "TFP", false, BXSchemeJoinType.Left))); //TopicFirstPost
				AddField("LastPost", new BXSchemeField("LastPost", typeof(BXForumPost), new BXSchemeField.BXAssignField(SelectField("LastPostId"), "ID", "TLP", false, BXSchemeJoinType.Left))); //TopicLastPost
				AddField("MovedToTopic", new BXSchemeField("MovedToTopic", typeof(BXForumTopic), new BXSchemeField.BXAssignField(SelectField("MovedTo"), "ID", "MT", false, BXSchemeJoinType.Left))); //MovedToTopic
				AddField("Author", new BXSchemeField("Author", typeof(BXForumUser), new BXSchemeField.BXAssignField(SelectField("AuthorId"), "ID", "TA", false, BXSchemeJoinType.Left))); //TopicAuthor
			}

			#region Database fields
			public BXSchemeFieldBase Id { get { return GetField("ID"); } }
			/// <summary>
			/// The ForumId, AuthorId, MovedTo, FirstPostId and LastPostId accessors are internal,
			/// so code outside this assembly cannot reach those fields through Scheme.
			/// </summary>
			internal BXSchemeFieldBase ForumId { get { return GetField("ForumId"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase Description { get { return GetField("Description"); } }
			public BXSchemeFieldBase Replies { get { return GetField("Replies"); } }
			public BXSchemeFieldBase QueuedReplies { get { return GetField("QueuedReplies"); } }
			public BXSchemeFieldBase Views { get { return GetField("Views"); } }
			public BXSchemeFieldBase DateCreate { get { return GetField("DateCreate"); } }
			internal BXSchemeFieldBase AuthorId { get { return GetField("AuthorId"); } }
			public BXSchemeFieldBase AuthorName { get { return GetField("AuthorName"); } }
			public BXSchemeFieldBase Closed { get { return GetField("Closed"); } }
            public BXSchemeFieldBase Approved { get { return GetField("Approved"); } }
			public BXSchemeFieldBase StickyIndex { get { return GetField("StickyIndex"); } }
			internal BXSchemeFieldBase MovedTo { get { return GetField("MovedTo"); } }
			internal BXSchemeFieldBase FirstPostId { get { return GetField("FirstPostId"); } }
			internal BXSchemeFieldBase LastPostId { get { return GetField("LastPostId"); } }
			public BXSchemeFieldBase LastPostDate { get { return GetField("LastPostDate"); } }
			public BXSchemeFieldBase LastPosterId { get { return GetField("LastPosterId"); } }
			public BXSchemeFieldBase LastPosterName { get { return GetField("LastPosterName"); } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
			#endregion

			#region Joined tables fields
			/// <summary>
			/// Each joined accessor returns the joined entity's scheme, so filters can reach its
			/// columns, for example the author's fields through Author.
			/// </summary>
			public BXForum.Scheme Forum { get { return ((BXSchemeField)GetField("Forum")).Scheme as BXForum.Scheme; } }
			public BXForumUser.Scheme Author { get { return ((BXSchemeField)GetField("Author")).Scheme as BXForumUser.Scheme; } }
			public BXForumPost.Scheme FirstPost { get { return ((BXSchemeField)GetField("FirstPost")).Scheme as BXForumPost.Scheme; } }
			public BXForumPost.Scheme LastPost { get { return ((BXSchemeField)GetField("LastPost")).Scheme as BXForumPost.Scheme; } }
			public BXForumTopic.Scheme MovedToTopic { get { return ((BXSchemeField)GetField("MovedToTopic")).Scheme as BXForumTopic.Scheme; } }
			#endregion
		}

	}
}
