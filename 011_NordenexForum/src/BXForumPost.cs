/*
 * Maps a forum post to the b_ForumPost table and keeps the post's topic, forum, author counters
 * and search index in step with it. The nested Scheme registers columns, joins and a calculated
 * filter once, in its static constructor. The entity properties read and write those named values,
 * and some of them keep joined objects in the values dictionary. On create, update and delete, the
 * override hooks adjust the topic's first-post data, call the BXForum synchronize methods, and
 * either index the post or remove its index entry. DoUpdate compares against _oldPost, which only
 * Update assigns, so it depends on Update having run first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Nordenex.DataTypes;
using Nordenex.Modules;

using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Forum
{
	#region BXForumPost

	public class BXForumPost : BXEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>
	{
		#region BXForumPost.Scheme


		/// <summary>
		/// ==============================
		/// <para>Scheme</para>
		/// </summary>
		public class Scheme : BXScheme<BXForumPost.Scheme>
		{
			/// <summary>
			/// The alias is given to SetTable and also written into the calculated filter's SQL, so
			/// both refer to the same alias for b_ForumPost.
			/// </summary>
			private const string tableAlias = "FP";

			#region Static Constructor

			static Scheme()
			{
				SetTable("b_ForumPost", tableAlias);
				// ID is a BigInt column, which matches the long Id property and the BigInt
				// parameters used for post ids elsewhere in this class.
				AddField("ID", new BXTableField("ID", SqlDbType.BigInt, 0, false, true, true));

				#region Fields

				AddField("TopicId", new BXTableField("TopicId", SqlDbType.Int, false));
				AddField("ForumId", new BXTableField("ForumId", SqlDbType.Int, false));
				AddField("AuthorId", new BXTableField("AuthorId", SqlDbType.Int, false, 0));
				AddField("ParentPostId", new BXTableField("ParentPostId", SqlDbType.BigInt, false, 0L));
				AddField("AuthorName", new BXTableField("AuthorName", SqlDbType.NVarChar, 256, false));
				AddField("AuthorEmail", new BXTableField("AuthorEmail", SqlDbType.NVarChar, 256, true));
				// The field key is "AuthorIP" while the column is "AuthorIp"; the scheme property
				// and the entity property both look the field up by the key.
				AddField("AuthorIP", new BXTableField("AuthorIp", SqlDbType.VarChar, 255, true));
				AddField("Post", new BXTableField("Post", SqlDbType.NVarChar, false));
				AddField("Approved", new BXTableField("Approved", SqlDbType.Bit, false, true));
				// The generator returns local DateTime.Now, evaluated when a default is needed
				// rather than once at type initialization.
				AddField("DateCreate", new BXTableField("DateCreate", SqlDbType.DateTime, false, 
					new BXTableFieldDefaultValueGenerator( delegate(BXTableField x)
			{
				return DateTime.Now;
			}
						)
					));

				AddField("DateUpdate", new BXTableField("DateUpdate", SqlDbType.DateTime, false,
					new BXTableFieldDefaultValueGenerator(delegate(BXTableField x)
			{
				return DateTime.Now;
			}
						)
					));

				AddField("AllowSmiles", new BXTableField("AllowSmiles", SqlDbType.Bit, false, true));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 255, true));

				// Each join gets its own alias ("PT", "PF", "PA"), distinct from "FP", so the
				// joined tables can be told apart in one query.
				AddField("Topic", new BXSchemeField("Topic", typeof(BXForumTopic),
							 new BXSchemeFieldBase.BXAssignField(SelectField("TopicId"), "ID", "PT", false)));

				AddField("Forum", new BXSchemeField("Forum", typeof(BXForum),
							 new BXSchemeFieldBase.BXAssignField(SelectField("ForumId"), "ID", "PF", false)));

				// Only Author asks for a left join, so a post whose AuthorId matches no user row
				// is still returned.
				AddField("Author", new BXSchemeField("Author", typeof(BXForumUser),
							 new BXSchemeFieldBase.BXAssignField(
								SelectField("AuthorId"),
								"ID", "PA",
								false,
								BXSchemeJoinType.Left
							)));

				// This field works only as a filter and takes an author id as its value. The
				// condition keeps, for each topic, the post with the highest ID among that
				// author's posts. Example: author 5 has posts 10 and 12 in topic 1 and post 11 in
				// topic 2, so posts 12 and 11 match.
				AddField("LastPostInTopicByAuthor", new BXCalculatedField("LastPostInTopicByAuthor",
					null,
					delegate(BXSqlFilterOperators operation, object value)
					{
						SqlParameter u = new SqlParameter("@AuthorId", value);
						return new KeyValuePair<string, SqlParameter[]>(
							string.Format(" {0}.ID IN ( select MAX(ID) as [ID] from b_ForumPost where AuthorId = @AuthorId group by topicId ) ", tableAlias),
							new SqlParameter[] { u }
						);
					}
					)
				);

				#endregion

			}

			#endregion


			#region Properties

			public BXSchemeFieldBase Id
			{
				get { return GetField("ID"); }
			}

			internal BXSchemeFieldBase TopicId
			{
				get { return GetField("TopicId"); }
			}


			internal BXSchemeFieldBase ForumId
			{
				get { return GetField("ForumId"); }
			}


			internal BXSchemeFieldBase AuthorId
			{
				get { return GetField("AuthorId"); }
			}


			public BXSchemeFieldBase ParentPostId
			{
				get { return GetField("ParentPostId"); }
			}


			public BXSchemeFieldBase AuthorName
			{
				get { return GetField("AuthorName"); }
			}


			public BXSchemeFieldBase AuthorEmail
			{
				get { return GetField("AuthorEmail"); }
			}


			public BXSchemeFieldBase AuthorIP
			{
				get { return GetField("AuthorIP"); }
			}


			public BXSchemeFieldBase Post
			{
				get { return GetField("Post"); }
			}


			public BXSchemeFieldBase Approved
			{
				get { return GetField("Approved"); }
			}


			public BXSchemeFieldBase DateCreate
			{
				get { return GetField("DateCreate"); }
			}


			public BXSchemeFieldBase DateUpdate
			{
				get { return GetField("DateUpdate"); }
			}


			public BXSchemeFieldBase AllowSmiles
			{
				get { return GetField("AllowSmiles"); }
			}


			public BXSchemeFieldBase XmlId
			{
				get { return GetField("XmlId"); }
			}
				
			#region References

			/// <summary>
			/// The stored field is cast to BXSchemeField, and its Scheme is converted with "as", so
			/// the result is null if that scheme is of another type.
			/// </summary>
			public BXForumTopic.Scheme Topic
			{
				get { return ((BXSchemeField)GetField("Topic")).Scheme as BXForumTopic.Scheme; }
			}

			public BXForumUser.Scheme Author
			{
				get { return ((BXSchemeField)GetField("Author")).Scheme as BXForumUser.Scheme; }
			}

			public BXForum.Scheme Forum
			{
				get { return ((BXSchemeField)GetField("Forum")).Scheme as BXForum.Scheme; }
			}

			#endregion

			public BXSchemeFieldBase LastPostInTopicByAuthor
			{
				get { return GetField("LastPostInTopicByAuthor"); }
			}
			#endregion
		}
		#endregion

		#region >> Override Members

		/// <summary>
		/// Текущий модуль
		/// </summary>
		public override string ModuleId
		{
			get { return BXForumModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "ForumPost"; }
		}

		protected override string CustomFieldsKey
		{
			get { return BXForumModuleConfiguration.PostCustomFieldEntityId; }
		} 


		#endregion

		/// <summary>
		/// The id argument does not change the result; every post uses the same custom-field key as
		/// CustomFieldsKey.
		/// </summary>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return BXForumModuleConfiguration.PostCustomFieldEntityId;
		}

		#region Properties


		public long Id
		{
			get { return GetValue<long>("ID"); }
			set { SetValue("ID", value); }
		}





		public int TopicId
		{
			get
			{
				return GetValue<int>("TopicId");
			}
			set
			{
				// After the id changes, any object kept under "Topic" is dropped, so a topic
				// loaded for the old id is not returned later.
				SetValue("TopicId", value, true);
				if (values.ContainsKey("Topic"))
				{
					values.Remove("Topic");
				}

			}
		}



		public BXForumTopic Topic
		{
			get
			{
				return GetJoinedEntity<BXForumTopic, BXForumTopicCollection, BXForumTopic.Scheme>("Topic", "Topic", "TopicId");
			}
		}

		private BXForumTopic _postTopic;


		public BXForum Forum
		{
			get
			{
				return GetJoinedEntity<BXForum, BXForumCollection, BXForum.Scheme>("Forum", "Forum", "ForumId");
			}
		}

		public int ForumId
		{
			get { return GetValue<int>("ForumId"); }
			set
			{
				SetValue("ForumId", value, true);
				if (values.ContainsKey("Forum"))
				{
					values.Remove("Forum");
				}

			}
		}

		public int AuthorId
		{
			get { return GetValue<int>("AuthorId"); }
			set
			{
				// Dropping the kept "Author" entry first makes the next Author read look the user
				// up again for the new id.
				values.Remove("Author");
				SetValue("AuthorId", value, true);

			}
		}


		/// <summary>
		/// Returns null when AuthorId is zero or negative. Otherwise it uses the kept entry under
		/// "Author" if one exists. If not, it loads the user by id when the entity is new or dirty,
		/// or when no joined row could be resolved. When the lookup fails, a bare object is stored.
		/// "as" turns that object into null, so later reads skip the lookup. Example: AuthorId 7
		/// with no user stores a placeholder, and each read returns null until AuthorId is set
		/// again.
		/// </summary>
		public BXForumUser Author
		{
			get
			{
				if (AuthorId <= 0)
				{
					return null;
				}

				// check in table
				object cObj;
				
				if (values.TryGetValue("Author", out cObj))
				{
					return cObj as BXForumUser;
				}

				// then check real value
				BXForumUser result = null;
				if (IsNew || IsDirty || !TryResolveSingleJoin<BXForumUser, BXForumUserCollection, BXForumUser.Scheme>("Author", ref result))
				{
					if (AuthorId > 0)
					{
						result = BXForumUser.GetById(AuthorId, TextEncoder);
					}
				}
				values["Author"] = result ?? ((object)new object());

				return result;

			}
		}



		public string AuthorName
		{
			// The getter passes the stored text through TextEncoder, while the setter stores the
			// value unchanged; AuthorEmail, AuthorIP and XmlId follow the same pattern.
			get { return this.TextEncoder.Encode(GetValue<string>("AuthorName")); }
			set { SetValue("AuthorName", value); }
		}

		public string AuthorEmail
		{
			get { return this.TextEncoder.Encode(GetValue<string>("AuthorEmail")); }
			set { SetValue("AuthorEmail", value); }
		}

		public string AuthorIP
		{
			get { return this.TextEncoder.Encode(GetValue<string>("AuthorIP")); }
			set { SetValue("AuthorIP", value); }
		}

		public long ParentPostId
		{
			get { return GetValue<long>("ParentPostId"); }
			set { SetValue("ParentPostId", value); }
		}

		public string Post
		{
			get { return GetValue<string>("Post"); }
			set { SetValue("Post", value); }
		}

		public bool Approved
		{
			get { return GetValue<bool>("Approved"); }
			set { SetValue("Approved", value); }
		}

		public DateTime DateCreate
		{
			get { return GetValue<DateTime>("DateCreate"); }
			set { SetValue("DateCreate", value); }
		}


		/// <summary>
		/// Starts true, and only the DateUpdate setter turns it off; VerifyEntry reads it to decide
		/// whether to stamp the update time.
		/// </summary>
		private bool autoUpdate = true;


		public DateTime DateUpdate
		{
			get { return GetValue<DateTime>("DateUpdate"); }
			set
			{
				// DateTime.MinValue acts as a signal, not a value. It is not stored; it turns off
				// automatic stamping for this instance, and no shown code turns it back on.
				if (value == DateTime.MinValue)
				{
					autoUpdate = false;
					return;
				}
				SetValue("DateUpdate", value);
			}
		}

		public bool AllowSmiles
		{
			get { return GetValue<bool>("AllowSmiles"); }
			set { SetValue("AllowSmiles", value); }
		}

		public string XmlId
		{
			get { return this.TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { SetValue("XmlId", value); }
		}


		#endregion

		#region Construstors
		public BXForumPost()
		{

		}


		#endregion

		#region Create, Update, Delete


		/// <summary>
		/// Reads the topic inside the caller's transaction; if no topic matches TopicId, nothing
		/// else runs, so the post is not synced or indexed. If the topic has no first post yet
		/// (FirstPostId 0), this post becomes it, and the topic takes this post's Approved flag.
		/// </summary>
		protected override void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXQueryParams authorParams = new BXQueryParams();
			authorParams.Transaction = trans;
			BXForumTopicCollection topics = BXForumTopic.GetList(
				new BXFilter(new BXFilterItem(BXForumTopic.Fields.Id, BXSqlFilterOperators.Equal, TopicId)),
				null, null, authorParams);
			BXForumTopic topic = topics.Count > 0 ? topics[0] : null;
			if (topic == null)
			{
				return;
			}

			if (topic.FirstPostId == 0)
			{
				BXSqlCommand cmd = conn.CreateCommand();
				try
				{
					cmd.Transaction = trans;
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = "UPDATE b_ForumTopic SET FirstPostId = @FirstPostId, Approved = @Approved WHERE ID = @TopicId";
					cmd.AddParameter("@FirstPostId", SqlDbType.BigInt, this.Id);
					cmd.AddParameter("@TopicId", SqlDbType.Int, this.TopicId);
					cmd.AddParameter("@Approved", SqlDbType.Bit, this.Approved);
					cmd.ExecuteNonQuery();
				}
				finally
				{

					if (cmd != null) { ((IDisposable)(cmd)).Dispose(); } ;
				}
			}

			// The helper wraps the existing connection and transaction, so the sync and index
			// calls run in the same transaction as the insert.
			using (BXSqlTransactionHelper helper = new BXSqlTransactionHelper(conn, trans))
			{
				// Only an approved post refreshes topic, forum and author data and is indexed
				// here. An unapproved post changes nothing beyond the first-post update above.
				if (Approved)
				{
					BXForum.SynchronizeTopic(TopicId, helper.Connection, helper.Transaction);
					BXForum.SynchronizeForum(ForumId, helper.Connection, helper.Transaction);
					if (AuthorId > 0)
					{
						BXForum.SynchronizeUsers(new[] { AuthorId.ToString() }, helper.Connection, helper.Transaction);
					}

					BXForumPost.IndexContent(this, null, null, null, helper.Transaction);
				}
			}
		}

		protected override void DoCreate(BXSqlTransactionHelper sql)
		{

			base.DoCreate(sql);

		}


		/// <summary>
		/// When the deleted post is the topic's first post, FirstPostId is reset to 0. The next
		/// post created in that topic then becomes its first post through CreateAdditionalEntities.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXQueryParams authorParams = new BXQueryParams();
			authorParams.Transaction = trans;
			BXForumTopicCollection topics = BXForumTopic.GetList(
				new BXFilter(new BXFilterItem(BXForumTopic.Fields.Id, BXSqlFilterOperators.Equal, TopicId)),
				null, null, authorParams);
			BXForumTopic topic = topics.Count > 0 ? topics[0] : null;
			if (topic == null)
			{
				return;
			}

			if (topic.FirstPostId == Id)
			{
				// need to reset FirstPostId
				BXSqlCommand cmd = conn.CreateCommand();
				try
				{
					cmd.Transaction = trans;
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = "UPDATE b_ForumTopic SET FirstPostId = 0 WHERE ID = @TopicId";
					cmd.AddParameter("@TopicId", SqlDbType.Int, this.TopicId);
					cmd.ExecuteNonQuery();
				}
				finally
				{

					if (cmd != null)
					{
						((IDisposable)(cmd)).Dispose();
					}
				}
			}
		}

		protected override void DoDelete(BXSqlTransactionHelper sql)
		{


			// The base delete runs first, so the synchronize calls that follow recount without the
			// removed row.
			base.DoDelete(sql);

			if (AuthorId > 0)
			{
				BXForum.SynchronizeUsers(new string[] { AuthorId.ToString() }, sql.Connection, sql.Transaction);
			}
			BXForum.SynchronizeTopic(TopicId, sql.Connection, sql.Transaction);
			BXForum.SynchronizeForum(ForumId, sql.Connection, sql.Transaction);

			// remove any search index
			BXForumPost.DeleteSearchIndex(Id, sql.Transaction);

		}


		private BXForumPost _oldPost;

		/// <summary>
		/// Loads the stored copy of the post before the base update, so DoUpdate can tell which of
		/// TopicId, ForumId and Approved changed. A missing row raises ArgumentException with the
		/// module's localized message.
		/// </summary>
		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{
			_oldPost = GetById(Id);
			if (_oldPost == null)
			{
				throw new ArgumentException(BXForumModule.GetMessage("Post.Error.NotFound"));
			}

			base.Update(conn, trans);
		}


		/// <summary>
		/// Only a topic's first post passes its approval on to the topic; edits to other posts
		/// leave the topic's Approved flag alone.
		/// </summary>
		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXQueryParams authorParams = new BXQueryParams();
			authorParams.Transaction = trans;
			BXForumTopicCollection topics = BXForumTopic.GetList(
				new BXFilter(new BXFilterItem(BXForumTopic.Fields.Id, BXSqlFilterOperators.Equal, TopicId)),
				null, null, authorParams);
			BXForumTopic topic = topics.Count > 0 ? topics[0] : null;
			if (topic == null)
			{
				return;
			}

			if (topic.FirstPostId == Id)
			{
				using (BXSqlCommand cmd = conn.CreateCommand().InTransaction(trans))
				{
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = "UPDATE b_ForumTopic SET Approved = @Approved WHERE ID = @TopicId";
					cmd.AddParameter("@TopicId", SqlDbType.Int, this.TopicId);
					cmd.AddParameter("@Approved", SqlDbType.Bit, this.Approved);
					cmd.ExecuteNonQuery();
				}
			}
		}



		protected override void DoUpdate(BXSqlTransactionHelper sql)
		{
			base.DoUpdate(sql);

			bool indexContent = false;
			// The cache is passed to IndexContent below, so it does not build its own.
			var cache = new BXForumIndexingCache(null, sql.Transaction);

			// A move between topics recounts both topics and the current forum.
			if (TopicId != _oldPost.TopicId)
			{
				BXForum.SynchronizeTopic(TopicId, sql.Connection, sql.Transaction);
				BXForum.SynchronizeTopic(_oldPost.TopicId, sql.Connection, sql.Transaction);
				BXForum.SynchronizeForum(ForumId, sql.Connection, sql.Transaction);
			}


			BXQueryParams authorParams = new BXQueryParams(new BXPagingOptions(0, 1));
			authorParams.Transaction = sql.Transaction;
			
			// The new forum's IndexContent flag is read only in this branch. The current forum was
			// already synced above when the topic also changed, so it is synced here only when the
			// topic stayed the same. The old forum is always recounted.
			if (ForumId != _oldPost.ForumId)
			{

				BXForumCollection forumCollection = BXForum.GetList(
					new BXFilter(new BXFilterItem(BXForum.Fields.Id, BXSqlFilterOperators.Equal, ForumId)),
					null,
					new BXSelect(BXSelectFieldPreparationMode.Normal, BXForum.Fields.IndexContent),
					authorParams
				);

				BXForum forum = forumCollection.Count > 0 ? forumCollection[0] : null;
				if(forum != null)
					indexContent = forum.IndexContent;

				if (TopicId == _oldPost.TopicId)
				{
					BXForum.SynchronizeForum(ForumId, sql.Connection, sql.Transaction);
				}
				BXForum.SynchronizeForum(_oldPost.ForumId, sql.Connection, sql.Transaction);

			}


			// A change in approval changes what the topic, forum and author totals count, so all
			// three are recounted.
			if (Approved != _oldPost.Approved)
			{
				
				BXForum.SynchronizeTopic(TopicId, sql.Connection, sql.Transaction);
				BXForum.SynchronizeForum(ForumId, sql.Connection, sql.Transaction);
				if (AuthorId > 0)
				{
					BXForum.SynchronizeUsers(new string[] { AuthorId.ToString() }, sql.Connection, sql.Transaction);
				}
			}


			// indexContent is read only when ForumId changed; in the same forum IndexContent checks
			// the forum's flag itself, so an approved post edited in place stays indexed.
			if (Approved)
			{
				if (indexContent || ForumId == _oldPost.ForumId)
				{
					BXForumPost.IndexContent(this, null, cache, null, sql.Transaction);
					return;
				}
			}

			// Reached for unapproved posts and for approved posts moved into a forum whose flag is
			// false or could not be read. Example: an approved post moved from forum 3 to forum 4,
			// whose IndexContent is false, is removed from the index.
			BXForumPost.DeleteSearchIndex(Id, sql.Transaction);

		}

		protected override BXModifyStatus VerifyEntry()
		{
			// Only existing posts get a fresh DateUpdate here; new posts rely on the column's
			// default generator. Assigning Now through the property never equals MinValue, so
			// autoUpdate stays unchanged.
			if (!IsNew)
			{
				// update date update
				if (autoUpdate)
				{
					DateUpdate = DateTime.Now;
				}
			}
			
			return base.VerifyEntry();
		}

		#endregion

		#region Index content

		/// <summary>
		/// Returns Stop when the forum is missing, not indexed or inactive, when the post is
		/// unapproved, or when no topic is found. It returns Error with the exception when any step
		/// throws, including a null Post reaching Trim. Otherwise it sends the index command and
		/// returns Ok. A topic passed in is used as is; otherwise it comes from the cache.
		/// </summary>
		internal static BXCommandResult IndexContent(BXForumPost post, BXForumTopic topic, BXForumIndexingCache cache, int? updateSessionId, BXSqlTransaction tran)
		{
			BXCommandResult result = new BXCommandResult(BXCommandResultType.Ok);
			try
			{
				if (cache == null)
				{
					cache = new BXForumIndexingCache(null, tran);
				}

				BXForum forum = cache.GetForum(post.ForumId);

				if (forum == null || forum.IndexContent == false || forum.Active == false || post.Approved == false)
				{
					result.CommandResult = BXCommandResultType.Stop;
					return result;
				}

				if (topic == null)
				{
					topic = cache.GetTopic(post.TopicId);
					if (topic == null)
					{
						result.CommandResult = BXCommandResultType.Stop;
						return result;
					}
				}

				// prepare title
				string title = BXStringUtility.StripOffSimpleTags(topic.Name);
				title = System.Web.HttpUtility.HtmlDecode(title);
				// For the topic's first post with a non-blank description, the title is rebuilt
				// from topic.Name and topic.Description. Example: "Help" and "Setup" give "Help,
				// Setup".
				if (topic.FirstPostId == post.Id && !BXStringUtility.IsNullOrTrimEmpty(topic.Description))
				{
					title = string.Format("{0}, {1}", topic.Name, topic.Description);
				}

				// prepare body

				string postText = post.Post;
				BXForumPostChain postMessageConverter = new BXForumPostChain();
				if (forum.AllowBBCode)
				{
					postText = postMessageConverter.StripBBCode(postText);
				}
				postText = postText.Trim();

				DateTime updateDate = post.DateUpdate;
				// A post with no update date is indexed with the current time.
				if (updateDate == DateTime.MinValue)
				{
					updateDate = DateTime.Now;
				}

				BXCommand cmd = new BXCommand("Nordenex.Search.IndexContent");
				cmd.Parameters.Add("title", title);
				cmd.Parameters.Add("body", postText);
				// Only the first post includes the title in its searchable text, so the topic's
				// name is found through that post.
				cmd.Parameters.Add("searchableContent", topic.FirstPostId == post.Id ? title + " " + postText : postText);
				cmd.Parameters.Add("contentDate", updateDate);
				cmd.Parameters.Add("moduleId", BXForumModuleConfiguration.Id);
				cmd.Parameters.Add("itemGroup", post.ForumId);
				cmd.Parameters.Add("itemId", post.Id);
				cmd.Parameters.Add("param1", post.TopicId);
				cmd.Parameters.Add("sites", forum.Sites.ToList());

				BXParamsBag<object> operationPerm = new BXParamsBag<object>();
				// The index entry is tied to the ForumPublicRead operation for this post's forum.
				operationPerm.Add("operationName", "ForumPublicRead");
				operationPerm.Add("moduleId", BXForumModuleConfiguration.Id);
				operationPerm.Add("externalId", post.ForumId);
				cmd.Parameters.Add("operationPermission", operationPerm);
                            
				if (cache != null)
				{
					cmd.Parameters.Add("stemCache", cache.StemCache);
				}
                
				if (updateSessionId != null)
				{
					cmd.Parameters.Add("updateSessionId", updateSessionId.Value);
				}

				if (tran != null)
				{
					cmd.Parameters.Add("sqlTransaction", tran);
				}

				cmd.Send();
			}
			catch (Exception err)
			{
				result.CommandResult = BXCommandResultType.Error;
				result.Exception = err;
				result.Result = err.Message;
			}

			return result;
		}


		/// <summary>
		/// Rejects zero or negative ids before sending anything. The transaction is passed only
		/// when one is given.
		/// </summary>
		public static void DeleteSearchIndex(long postId, BXSqlTransaction tran)
		{
			if (postId <= 0)
			{
				throw new ArgumentOutOfRangeException("postId");
			}

			BXCommand cmd = new BXCommand("Nordenex.Search.DeleteContent");
			cmd.AddP("moduleId", BXForumModuleConfiguration.Id);
			cmd.AddP("itemId", postId);
			if (tran != null)
			{
				cmd.AddP("sqlTransaction", tran);
			}
			cmd.Send();
		}

		public static void DeleteSearchIndex(long postId)
		{
			DeleteSearchIndex(postId, null);
		}
		#endregion



	/// <summary>
	/// Opens its own connection and transaction and runs the Comments_GetTree stored procedure.
	/// Columns are read by position: 0 is the post id, 1 the parent id, 2 the depth and 3 the
	/// approval flag. Rows are keyed by post id, so a repeated id makes Dictionary.Add throw.
	/// </summary>
	public static Dictionary<long, ForumPostTreeInfo> GetCommentsTree(int topicId, long firstPostId, long rootPostId, bool showHidden, int firstNumber, int lastNumber)
	{
		using (BXSqlConnection connection = new BXSqlConnection())
		{
			connection.Open();

			Dictionary<long, ForumPostTreeInfo> result = new Dictionary<long, ForumPostTreeInfo>();

			using (BXSqlCommand cmd = connection.CreateCommand())
			using (BXSqlTransaction transaction = connection.BeginTransaction())
			{
				// Disposed at the end, so the transaction does not stay the thread's current one.
				cmd.Transaction = transaction;
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = "Comments_GetTree";
				cmd.AddParameter("@firstPostId", SqlDbType.BigInt, firstPostId);
				cmd.AddParameter("@topicId", SqlDbType.Int, topicId);
				cmd.AddParameter("@firstNumber", SqlDbType.Int, firstNumber);
				cmd.AddParameter("@lastNumber", SqlDbType.Int, lastNumber);
				cmd.AddParameter("@showHidden", SqlDbType.Bit, showHidden);
				cmd.AddParameter("@rootPostId", SqlDbType.BigInt, rootPostId);
				using (BXSqlDataReader reader = cmd.ExecuteReader())
				while (reader.Read())
				{
					ForumPostTreeInfo n = new ForumPostTreeInfo();
					n.Depth = reader.GetInt32(2);
					n.ParentPostId = reader.GetInt64(1);
					n.PostId = reader.GetInt64(0);
					n.Approved = reader.GetBoolean(3);
					result.Add(n.PostId, n);
				}

				return result;
			}
		}
	}

	/// <summary>
	/// Passes zero for topic, first post and both number bounds, so only the root post and
	/// showHidden are set.
	/// </summary>
	public static Dictionary<long, ForumPostTreeInfo> GetCommentsTree(long rootPostId, bool showHidden)
	{
		return GetCommentsTree(0, 0, rootPostId, showHidden, 0, 0);
	}



	/// <summary>
	/// Returns the first column of the first row from Comments_GetRootPostId, or 0 when the
	/// procedure returns no rows.
	/// </summary>
	public static long GetRootPostId(long postId)
	{
		using (BXSqlConnection connection = new BXSqlConnection())
		{
			connection.Open();

			using (BXSqlCommand cmd = connection.CreateCommand())
			using (BXSqlTransaction transaction = connection.BeginTransaction())
			{
				cmd.Transaction = transaction;
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = "Comments_GetRootPostId";
				cmd.AddParameter("@postId", SqlDbType.BigInt, postId);
				using (BXSqlDataReader reader = cmd.ExecuteReader())
				if (reader.Read())
				{
					return reader.GetInt64(0);
				}

				return 0;
			}
		}
	}
	}


	#endregion
}
