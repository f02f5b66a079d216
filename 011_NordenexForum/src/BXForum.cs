using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services.Text;

namespace Nordenex.Forum
{
	/// <summary>
	/// A board: holds topics, belongs to an optional category (CategoryId 0 means none) and is
	/// shown on the sites linked to it.
	/// </summary>
	public class BXForum : BXEntity<BXForum, BXForumCollection, BXForum.Scheme>
	{
		/// <summary>
		/// Author ids of the deleted board's posts, captured by DeleteAdditionalEntities before the
		/// posts are removed, so DoDelete can resynchronize those users afterwards.
		/// </summary>
		private ICollection<string> synchUserIds;

		/// <summary>
		/// The operations the module registers. Each is granted per board (external id = board id)
		/// or for every board.
		/// </summary>
		public static class Operations
		{
			public const string ForumAdminManage = "ForumAdminManage";
			public const string ForumPublicRead = "ForumPublicRead";
			public const string ForumTopicCreate = "ForumTopicCreate";
			public const string ForumTopicReply = "ForumTopicReply";
			public const string ForumTopicEdit = "ForumTopicEdit";
			public const string ForumTopicDelete = "ForumTopicDelete";
			public const string ForumTopicMove = "ForumTopicMove";
			public const string ForumTopicStick = "ForumTopicStick";
			public const string ForumTopicOpenClose = "ForumTopicOpenClose";
			public const string ForumTopicApprove = "ForumTopicApprove";
			public const string ForumTopicVote = "ForumTopicVote";
			public const string ForumOwnTopicEdit = "ForumOwnTopicEdit";
			public const string ForumOwnTopicDelete = "ForumOwnTopicDelete";
			public const string ForumOwnTopicMove = "ForumOwnTopicMove";
			public const string ForumOwnTopicOpenClose = "ForumOwnTopicOpenClose";
			public const string ForumPostEdit = "ForumPostEdit";
			public const string ForumPostDelete = "ForumPostDelete";
			public const string ForumPostVote = "ForumPostVote";
			public const string ForumOwnPostEdit = "ForumOwnPostEdit";
			public const string ForumOwnPostDelete = "ForumOwnPostDelete";
			public const string ForumUserIpView = "ForumUserIpView";
			public const string ForumSubscriptionManage = "ForumSubscriptionManage";

			public static string[] GetNames()
			{
				return new string[]
				{
					ForumAdminManage, ForumPublicRead, ForumTopicCreate, ForumTopicReply, ForumTopicEdit,
					ForumTopicDelete, ForumTopicMove, ForumTopicStick, ForumTopicOpenClose, ForumTopicApprove,
					ForumTopicVote, ForumOwnTopicEdit, ForumOwnTopicDelete, ForumOwnTopicMove, ForumOwnTopicOpenClose,
					ForumPostEdit, ForumPostDelete, ForumPostVote, ForumOwnPostEdit, ForumOwnPostDelete,
					ForumUserIpView, ForumSubscriptionManage
				};
			}
		}

		#region Constructors
		public BXForum()
		{
		}
		#endregion

		public override string ModuleId
		{
			get { return BXForumModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "Forum"; }
		}

		#region Current object properties getters/setters
		public int Id
		{
			get { return this.GetValue<int>("ID"); }
			set { this.SetValue("ID", value); }
		}

		public string Name
		{
			// Stored raw, encoded on every read, like the topic's text fields.
			get { return this.TextEncoder.Encode(this.GetValue<string>("Name")); }
			set { this.SetValue("Name", value); }
		}

		public string Code
		{
			get { return this.TextEncoder.Encode(this.GetValue<string>("Code")); }
			set { this.SetValue("Code", value); }
		}

		public int CategoryId
		{
			get { return this.GetValue<int>("CategoryId"); }
			set
			{
				// Dropping the cached category makes Category follow the new id.
				this.values.Remove("Category");
				this.SetValue("CategoryId", value);
			}
		}

		public BXForumCategory Category
		{
			get
			{
				if (this.CategoryId <= 0)
					return null;

				return this.GetJoinedEntity<BXForumCategory, BXForumCategoryCollection, BXForumCategory.Scheme>("Category", "Category", "CategoryId");
			}
		}

		public bool Active
		{
			get { return this.GetValue<bool>("Active"); }
			set { this.SetValue("Active", value); }
		}

		/// <summary>
		/// Posts of a board with IndexContent off are left out of the search index.
		/// </summary>
		public bool IndexContent
		{
			get { return this.GetValue<bool>("IndexContent"); }
			set { this.SetValue("IndexContent", value); }
		}

		public bool AllowBBCode
		{
			get { return this.GetValue<bool>("AllowBBCode"); }
			set { this.SetValue("AllowBBCode", value); }
		}

		public bool AllowSmiles
		{
			get { return this.GetValue<bool>("AllowSmiles"); }
			set { this.SetValue("AllowSmiles", value); }
		}

		/// <summary>
		/// The sites the board is linked to (b_ForumSite).
		/// </summary>
		public BXForumSiteCollection Sites
		{
			get { return this.GetLinkedValueCollection<BXForumSite, BXForumSiteCollection, BXForumSite.Scheme>("Sites", "Sites"); }
		}
		#endregion

		#region Create, Update, Delete
		/// <summary>
		/// Deletes the board's subscriptions, posts and topics. The authors are read first, because
		/// their ids cannot be read once the posts are gone.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				cmd.Connection = conn;
				cmd.Transaction = trans;
				cmd.CommandType = CommandType.Text;
				cmd.CommandText =
				@"
					SELECT DISTINCT AuthorId FROM b_ForumPost WHERE ForumId = @ForumId AND AuthorId > 0;
					DELETE FROM b_ForumSubscription WHERE ForumId = @ForumId;
					DELETE FROM b_ForumPost WHERE ForumId = @ForumId;
					DELETE FROM b_ForumTopic WHERE ForumId = @ForumId;
				";
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ForumId", SqlDbType.Int, this.Id));
				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					synchUserIds = BXForum.GetSynchronizedUsers(reader);
				}
			}
		}

		/// <summary>
		/// The base delete removes the row and the site links; then the collected authors are
		/// resynchronized and the board's search index is removed.
		/// </summary>
		protected override void DoDelete(BXSqlTransactionHelper sql)
		{
			base.DoDelete(sql);
			if (synchUserIds != null)
				BXForum.SynchronizeUsers(synchUserIds, sql.Connection, sql.Transaction);

			BXCommand command = new BXCommand("Nordenex.Search.DeleteContent");
			command.AddP("moduleId", BXForumModuleConfiguration.Id);
			command.AddP("itemGroup", this.Id);
			command.AddP("sqlTransaction", sql.Transaction);
			command.Send();
		}
		#endregion

		#region Statistics
		/// <summary>
		/// Recounts the board's topics and posts and its last post.
		/// </summary>
		public static void SynchronizeForum(int forumId, BXSqlConnection conn, BXSqlTransaction trans)
		{
			using (BXSqlCommand cmd = new BXSqlCommand("Forum_Synchronize", conn, trans))
			{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.AddParameter("@ForumId", SqlDbType.Int, forumId);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Recounts the topic's replies and its first and last post.
		/// </summary>
		public static void SynchronizeTopic(int topicId, BXSqlConnection conn, BXSqlTransaction trans)
		{
			using (BXSqlCommand cmd = new BXSqlCommand("ForumTopic_Synchronize", conn, trans))
			{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.AddParameter("@TopicId", SqlDbType.Int, topicId);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Recounts the posts of the given forum users. The ids go to the procedure as one
		/// comma-separated list, e.g. {"4","7"} becomes "4,7". An empty list does nothing.
		/// </summary>
		public static void SynchronizeUsers(ICollection<string> userIds, BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (userIds == null)
				throw new ArgumentNullException("userIds");
			if (userIds.Count == 0)
				return;

			string[] ids = new string[userIds.Count];
			userIds.CopyTo(ids, 0);
			using (BXSqlCommand cmd = new BXSqlCommand("ForumUser_Synchronize", conn, trans))
			{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.AddParameter("@UserIds", SqlDbType.NVarChar, string.Join(",", ids));
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Reads the author ids from the first column of the reader's current result, skipping
		/// nulls and repeats.
		/// </summary>
		public static ICollection<string> GetSynchronizedUsers(IDataReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			List<string> ids = new List<string>();
			while (reader.Read())
			{
				if (reader.IsDBNull(0))
					continue;
				string id = Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
				if (!ids.Contains(id))
					ids.Add(id);
			}
			return ids;
		}
		#endregion

		#region Permissions
		/// <summary>
		/// Whether the user of the current request holds the operation, on every board or on this
		/// one. False when the request's user is no BXPrincipal.
		/// </summary>
		public static bool IsUserCanOperate(int forumId, string operation)
		{
			BXPrincipal principal = HttpContext.Current.User as BXPrincipal;
			if (principal != null)
				return principal.IsCanOperate(operation, BXForumModuleConfiguration.Id, forumId);

			return false;
		}

		/// <summary>
		/// Filter of the CheckPermissions field: keeps the boards on which the current user holds
		/// any of the operations given as value (a string array; ForumPublicRead when none). No
		/// restriction when an operation is held for every board, "1 = 2" when for none.
		/// </summary>
		internal static BXCalculatedFieldFilterResult GetCheckPermissionsFilter(BXSchemeFieldBase forumId, BXSqlFilterOperators operation, object value)
		{
			string[] operationNames = value as string[] ?? new string[] { Operations.ForumPublicRead };

			string filter = null;
			SqlParameter[] parameters = null;
			List<int> allowed = new List<int>();
			bool allForums = false;

			BXPrincipal principal = HttpContext.Current != null ? HttpContext.Current.User as BXPrincipal : null;
			if (principal != null)
			{
				string[] externalIds = principal.GetOperatableExternalIds(operationNames);
				// A single external id of "0" means the operation is granted on every board.
				if (externalIds.Length == 1 && externalIds[0] == "0")
					allForums = true;
				else
				{
					foreach (string id in externalIds)
					{
						int allowedId;
						if (int.TryParse(id, out allowedId))
							allowed.Add(allowedId);
					}
				}
			}

			if (!allForums)
			{
				if (allowed.Count > 0)
				{
					BXFilterItem query = new BXFilterItem(forumId, BXSqlFilterOperators.In, allowed.ToArray());
					filter = query.FilterString[""];
					parameters = query.FilterParameter;
				}
				else
					filter = "1 = 2";
			}

			return new BXCalculatedFieldFilterResult()
			{
				FilterString = filter,
				SqlParameters = parameters
			};
		}
		#endregion

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_Forum", "F");

				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
				AddField("Code", new BXTableField("Code", SqlDbType.NVarChar, 255, true));
				// 0 means the board is in no category.
				AddField("CategoryId", new BXTableField("CategoryId", SqlDbType.Int, false, 0));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 10));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
				AddField("IndexContent", new BXTableField("IndexContent", SqlDbType.Bit, false, true));
				AddField("AllowBBCode", new BXTableField("AllowBBCode", SqlDbType.Bit, false, true));
				AddField("AllowSmiles", new BXTableField("AllowSmiles", SqlDbType.Bit, false, true));

				// Left join, so boards without a category still load.
				AddField("Category", new BXSchemeField("Category", typeof(BXForumCategory), new BXSchemeField.BXAssignField(SelectField("CategoryId"), "ID", "FFC", false, BXSchemeJoinType.Left))); //ForumCategory
				AddField("Sites", new BXLinkedField<BXForumSite, BXForumSiteCollection, BXForumSite.Scheme>("Sites", BXForumSite.Fields.ForumId, "ID",
					new BXSchemeFieldBase.BXAssignField(SelectField("ID"), "ForumId", "FST"))); //ForumSite

				AddField("CheckPermissions", new BXCalculatedField<Scheme>("CheckPermissions", null,
					delegate(BXCalculatedField<Scheme> field, BXSqlFilterOperators operation, object value)
					{
						return GetCheckPermissionsFilter(field.Scheme.Id, operation, value);
					},
					null, null));
			}

			#region Database fields
			public BXSchemeFieldBase Id { get { return GetField("ID"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase CategoryId { get { return GetField("CategoryId"); } }
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			public BXSchemeFieldBase IndexContent { get { return GetField("IndexContent"); } }
			public BXSchemeFieldBase CheckPermissions { get { return GetField("CheckPermissions"); } }
			#endregion

			#region Joined tables fields
			public BXForumCategory.Scheme Category { get { return ((BXSchemeField)GetField("Category")).Scheme as BXForumCategory.Scheme; } }
			public BXForumSite.Scheme Sites { get { return ((BXLinkedField)GetField("Sites")).Scheme as BXForumSite.Scheme; } }
			#endregion
		}

		/// <summary>
		/// A link of a board to a site.
		/// </summary>
		public class BXForumSite : BXLinkedEntity<BXForumSite, BXForumSiteCollection, BXForumSite.Scheme>
		{
			public BXForumSite()
			{
			}

			public override string ModuleId
			{
				get { return BXForumModuleConfiguration.Id; }
			}

			public override string EntityId
			{
				get { return "ForumSite"; }
			}

			public string SiteId
			{
				get { return this.TextEncoder.Encode(this.GetValue<string>("SiteId")); }
				set { this.SetValue("SiteId", value); }
			}

			public class Scheme : BXScheme<Scheme>
			{
				static Scheme()
				{
					SetTable("b_ForumSite", "FSI");
					AddField("ForumId", new BXTableField("ForumId", SqlDbType.Int, false));
					AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false));
				}

				public BXSchemeFieldBase ForumId { get { return GetField("ForumId"); } }
				public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }
			}
		}

		public class BXForumSiteCollection : BXEntityCollection<BXForumSite, BXForumSiteCollection, BXForumSite.Scheme>
		{
			/// <summary>
			/// The site ids of the links, in order.
			/// </summary>
			public List<string> ToList()
			{
				List<string> list = new List<string>();
				foreach (BXForumSite site in this)
					list.Add(site.SiteId);
				return list;
			}
		}
	}
}
