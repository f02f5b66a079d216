/*
 * Stores the link between one user and one private message topic: the user's folder for it, unread
 * count, read date, deleted flag and notification flags. Rows live in b_PrivateMessageMappings and
 * are joined to user, topic and folder entities. Create requires an existing BXUser, adds the
 * private-message user record if it is missing, inserts the row, and then has a stored procedure
 * recompute the mapping. Update first loads the stored row and compares it with the new values. A
 * folder change on a live mapping runs the move procedure, a deletion resynchronizes the old
 * folder and the user, and a changed read date resynchronizes the mapping. Move and Synchronize
 * wrap stored procedures and take an optional connection and transaction.
 */
namespace Nordenex.CommunicationUtility
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlTypes;
	using Nordenex;
	using Nordenex.CommunicationUtility;
	using Nordenex.DataLayer;
	using Nordenex.DataTypes;
	using Nordenex.Services;
	using Nordenex.Security;
	
	/// <summary>
	/// The entity's values sit in a keyed store; setters of the UserId, TopicId and FolderId keys
	/// drop the matching cached joined entity so it is fetched again.
	/// </summary>
	public class BXPrivateMessageMapping : BXEntity<BXPrivateMessageMapping, BXPrivateMessageMappingCollection, BXPrivateMessageMapping.Scheme>
	{
		#region Constructor
		public BXPrivateMessageMapping() : base()
		{
		}
		#endregion

		#region Properties
		public override string ModuleId { get { return "CommunicationUtility"; } }
		public override string EntityId { get { return "PrivateMessageMapping"; } }
		
		/// <summary>
		/// Unique identifier of the mapping
		/// </summary>
		public Int32 Id { get { return GetValue<Int32>("ID"); } set { SetValue("ID", value); } }
		/// <summary>
		/// Identifier of user the mapping belongs to
		/// </summary>
		public Int32 UserId { get { return GetValue<Int32>("UserId"); } set { SetValue("UserId", value, true); if(values.ContainsKey("User")) values.Remove("User"); } }
		/// <summary>
		/// Identifier of topic associated with mapping
		/// </summary>
		public Int32 TopicId { get { return GetValue<Int32>("TopicId"); } set { SetValue("TopicId", value, true); if(values.ContainsKey("Topic")) values.Remove("Topic"); } }
		/// <summary>
		/// Identifier of folder the mapping is located in
		/// </summary>
		public Int32 FolderId { get { return GetValue<Int32>("FolderId"); } set { SetValue("FolderId", value, true); if(values.ContainsKey("Folder")) values.Remove("Folder"); } }
		/// <summary>
		/// The joined entities are read through the keys that those id setters clear, so after
		/// changing TopicId, Topic reflects the new id.
		/// </summary>
		public BXPrivateMessageTopic Topic { get { return GetJoinedEntity<BXPrivateMessageTopic, BXPrivateMessageTopicCollection, BXPrivateMessageTopic.Scheme>("Topic", "Topic", "TopicId"); } }
		public BXPrivateMessageUser User { get { return GetJoinedEntity<BXPrivateMessageUser, BXPrivateMessageUserCollection, BXPrivateMessageUser.Scheme>("User", "User", "UserId"); } }
		public BXPrivateMessageFolder Folder { get { return GetJoinedEntity<BXPrivateMessageFolder, BXPrivateMessageFolderCollection, BXPrivateMessageFolder.Scheme>("Folder", "Folder", "FolderId"); } }
		/// <summary>
		/// Number of unread messages in selected topic
		/// </summary>
		public Int32 UnreadMessageCount { get { return GetValue<Int32>("UnreadMessageCount"); } internal set { SetValue("UnreadMessageCount", value); } }
		/// <summary>
		/// Value indicating whether a topic was put into 'Trash' folder
		/// </summary>
		public Boolean Deleted { get { return GetValue<Boolean>("Deleted"); } set { SetValue("Deleted", value); } }
		/// <summary>
		/// Date when the topic was read
		/// </summary>
		public DateTime ReadDate { get { return GetValue<DateTime>("ReadDate"); } set { SetValue("ReadDate", value); } }
		/// <summary>
		/// In the scheme, NotifySender defaults to false and NotifyByEmail to true.
		/// </summary>
		public Boolean NotifySender { get { return GetValue<Boolean>("NotifySender"); } set { SetValue("NotifySender", value); } }
		public Boolean NotifyByEmail { get { return GetValue<Boolean>("NotifyByEmail"); } set { SetValue("NotifyByEmail", value); } }
		#endregion

		#region Methods
		/// <summary>
		/// move topics to another folder
		/// </summary>
		/// <param name="userId"> user identifier</param>
		/// <param name="folderId"> folder identifier</param>
		/// <param name="mappingIds"> list of mappings to move</param>
		public static void Move(int userId, int folderId, IList<int> mappingIds)
		{
			Move(userId, folderId, mappingIds, null, null);
		}

		public static void Move(int userId, int folderId, IList<int> mappingIds, BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (folderId < 0)
				throw new ArgumentOutOfRangeException("folderId");

			if (mappingIds.Count == 0)
				return;

			string[] ids = new string[mappingIds.Count];
			int i = 0;
			foreach (int id in mappingIds)
			{
				ids[i] = id.ToString();
				++i;
			}

			// Records whether this method opened the connection itself, so that the finally block
			// closes only that connection and leaves a caller's connection open.
			bool db = false;
			try
			{
				if (conn == null)
				{
					db = true;
					conn = new BXSqlConnection();
					conn.Open();
				}

				BXSqlCommand deleteCmd = new BXSqlCommand();
				deleteCmd.Connection = conn;
				deleteCmd.Transaction = trans;
				deleteCmd.CommandText = "PrivateMessages_MoveTopics";
				deleteCmd.CommandType = CommandType.StoredProcedure;
				deleteCmd.AddParameter("@UserId", SqlDbType.Int, userId);
				deleteCmd.AddParameter("@FolderId", SqlDbType.Int, folderId);
				deleteCmd.AddParameter("@MappingIds", SqlDbType.NVarChar, string.Join(",", ids));
				deleteCmd.ExecuteNonQuery();
			}
			finally
			{
				if (db && conn != null)
				{
					conn.Close();
					conn = null;
				}
			}
		}

		/// <summary>
		/// Obtains statistical data about mapping
		/// </summary>
		/// <param name="Id">Identifier of mapping</param>
		/// <param name="conn">Connection</param>
		internal static void Synchronize(int Id, bool isTopic, BXSqlConnection conn)
		{
			Synchronize(Id, isTopic, conn, null);
		}

		private static void Synchronize(int Id, bool isTopic, BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (Id <= 0)
				throw new ArgumentOutOfRangeException("Id");

			// A command built from the given connection when there is one, otherwise a standalone
			// command; it is disposed either way.
			using (BXSqlCommand cmd = conn != null ? conn.CreateCommand() : new BXSqlCommand())
			{
				cmd.Transaction = trans;
				cmd.CommandText = isTopic ? "PrivateMessages_SynchronizeMappingsByTopic" : "PrivateMessages_SynchronizeMapping";
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.AddParameter(isTopic ? "@TopicId" : "@MappingId", SqlDbType.Int, Id);
				cmd.ExecuteNonQuery();
			}
		}
		#endregion

		#region Events
		/// <summary>
		/// These fields hold entities loaded during Create, Update and VerifyEntry. oldMapping
		/// keeps the stored row that Update compares the new values against.
		/// </summary>
		BXPrivateMessageUser msgUser;
		BXPrivateMessageTopic topic;
		BXUser user;
		BXPrivateMessageMapping oldMapping;
		BXPrivateMessageFolder folder;

		public override void Create()
		{
			Create(null, null);
		}

		/// <summary>
		/// Throws when no BXUser has this UserId. A missing private-message user is saved first,
		/// with NotifyByEmail false and in the same connection and transaction, so the mapping's
		/// user row exists before the insert.
		/// </summary>
		public override void Create(BXSqlConnection conn, BXSqlTransaction trans)
		{
			user = BXUser.GetById(UserId);
			if (user == null)
				throw new Exception("User does not exists");

			msgUser = BXPrivateMessageUser.GetById(this.UserId);
			if (msgUser == null)
			{
				msgUser = new BXPrivateMessageUser();
				msgUser.Id = this.UserId;
				msgUser.NotifyByEmail = false;
				msgUser.Save(conn, trans);
			}

			base.Create(conn, trans);
		}

		/// <summary>
		/// Runs after a successful insert, once the new Id is known. It recomputes the row through
		/// the single-mapping procedure, with no connection or transaction passed.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			Synchronize(this.Id, false, null);
		}

		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// Reloads the stored row by Id with User joined, so the old user id is available to
			// the Move call below.
			BXFilter filter = new BXFilter(new BXFilterItem(Fields.Id, BXSqlFilterOperators.Equal, this.Id));
			BXPrivateMessageMappingCollection oldMappings = BXPrivateMessageMapping.GetList(filter, null, new BXSelectAdd()
			{
				Fields.User
			}, null);
			if (oldMappings.Count > 0)
				oldMapping = oldMappings[0];

			if (oldMapping == null)
				throw new System.Exception(BXCommunicationUtilityModule.GetMessage("Error.MappingNotFound"));

			// Deleted mappings skip the move; the folder change is written by base.Update instead.
			if (oldMapping.FolderId != FolderId && !Deleted)
				Move(oldMapping.User.Id, FolderId, new int[] { Id }, conn, trans);

			// The move procedure runs before the row itself is updated.
			base.Update(conn, trans);

			// On deletion the old folder is resynchronized only when it was a real folder
			// (FolderId above 0), and then the user's totals are resynchronized.
			if (Deleted)
			{
				if (oldMapping.FolderId > 0)
					BXPrivateMessageFolder.Synchronize(oldMapping.FolderId, conn, trans);

				BXPrivateMessageUser.Synchronize(UserId, conn, trans);
			}

			// Only a change of read date triggers the single-mapping resynchronization; other
			// field edits do not.
			if (oldMapping.ReadDate != ReadDate)
				BXPrivateMessageMapping.Synchronize(Id, false, conn, trans);
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// A deleted mapping is forced out of any folder. For example, Deleted true with
			// FolderId 5 ends with FolderId 0, and the folder checks below are skipped.
			if (Deleted)
				FolderId = 0;

			// A positive folder must exist and must belong to the same user as the mapping;
			// otherwise an Error status is returned instead of an exception.
			if (FolderId > 0)
			{
				folder = BXPrivateMessageFolder.GetById(FolderId);
				if (folder == null)
					return new BXModifyStatus(BXModifyStatusResult.Error, new Exception(BXCommunicationUtilityModule.GetMessage("InvalidEntry.MappingFolderIsNull")));

				if (folder.UserId != UserId)
					return new BXModifyStatus(BXModifyStatusResult.Error, new Exception(BXCommunicationUtilityModule.GetMessage("InvalidEntry.UsersOfMappingAndFolderAreDifferent")));
			}

			// The topic is checked on every verification, whatever the folder state.
			topic = BXPrivateMessageTopic.GetById(TopicId);
			if (topic == null)
				return new BXModifyStatus(BXModifyStatusResult.Error, new Exception(BXCommunicationUtilityModule.GetMessage("InvalidEntry.TopicNotFound")));

			return base.VerifyEntry();
		}
		#endregion

		#region Nested types
		/// <summary>
		/// Database Scheme
		/// </summary>
		public class Scheme : BXScheme<BXPrivateMessageMapping.Scheme>
		{
			private const string tableAlias = "PMM";

			/// <summary>
			/// Maps each property key to a column with its default: UnreadMessageCount 0, ReadDate
			/// SqlDateTime.MinValue, flags false except NotifyByEmail. It also defines joins from
			/// UserId, TopicId and FolderId to ID under aliases PMU, PMT and PMF.
			/// </summary>
			static Scheme()
			{
				SetTable("b_PrivateMessageMappings", tableAlias);

				///ID
				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				///UserId
				AddField("UserId", new BXTableField("UserId", SqlDbType.Int, false));
				///TopicId
				AddField("TopicId", new BXTableField("TopicId", SqlDbType.Int, false));
				///FolderId
				AddField("FolderId", new BXTableField("FolderId", SqlDbType.Int, false));
				///UnreadMessageCount
				AddField("UnreadMessageCount", new BXTableField("UnreadMessageCount", SqlDbType.Int, false, 0));
				///ReadDate
				AddField("ReadDate", new BXTableField("ReadDate", SqlDbType.DateTime, false, SqlDateTime.MinValue));
				///NotifySender
				AddField("NotifySender", new BXTableField("NotifySender", SqlDbType.Bit, false, false));
				///NotifyByEmail
				AddField("NotifyByEmail", new BXTableField("NotifyByEmail", SqlDbType.Bit, false, true));
				///Deleted
				AddField("Deleted", new BXTableField("Deleted", SqlDbType.Bit, false, false));

				//PMU Entity
				AddField("User", new BXSchemeField("User", typeof(BXPrivateMessageUser), new BXSchemeFieldBase.BXAssignField(SelectField("UserId"), "ID", "PMU", false)));

				//PMT Entity
				AddField("Topic", new BXSchemeField("Topic", typeof(BXPrivateMessageTopic), new BXSchemeFieldBase.BXAssignField(SelectField("TopicId"), "ID", "PMT", false)));
				//PMF Entity
				AddField("Folder", new BXSchemeField("Folder", typeof(BXPrivateMessageFolder), new BXSchemeFieldBase.BXAssignField(SelectField("FolderId"), "ID", "PMF", false)));
			}

			public BXSchemeFieldBase Id { get { return GetField("ID"); } }
			/// <summary>
			/// The three foreign-key fields are internal; the joined schemes below expose the
			/// related entities instead.
			/// </summary>
			internal BXSchemeFieldBase UserId { get { return GetField("UserId"); } }
			internal BXSchemeFieldBase TopicId { get { return GetField("TopicId"); } }
			internal BXSchemeFieldBase FolderId { get { return GetField("FolderId"); } }
			public BXSchemeFieldBase UnreadMessageCount { get { return GetField("UnreadMessageCount"); } }
			public BXSchemeFieldBase ReadDate { get { return GetField("ReadDate"); } }
			public BXSchemeFieldBase NotifySender { get { return GetField("NotifySender"); } }
			public BXSchemeFieldBase NotifyByEmail { get { return GetField("NotifyByEmail"); } }
			public BXSchemeFieldBase Deleted { get { return GetField("Deleted"); } }

			/// <summary>
			/// Gives filters and selects access to the joined user scheme; the cast throws if the
			/// field is not a BXSchemeField.
			/// </summary>
			public BXPrivateMessageUser.Scheme User { get { return ((BXSchemeField)GetField("User")).Scheme as BXPrivateMessageUser.Scheme; } }

			public BXPrivateMessageTopic.Scheme Topic { get { return ((BXSchemeField)GetField("Topic")).Scheme as BXPrivateMessageTopic.Scheme; } }
			public BXPrivateMessageFolder.Scheme Folder { get { return ((BXSchemeField)GetField("Folder")).Scheme as BXPrivateMessageFolder.Scheme; } }
		}
		#endregion
	}

	/// <summary>
	/// Collection of BXPrivateMessageMapping entities
	/// </summary>
	public class BXPrivateMessageMappingCollection : BXEntityCollection<BXPrivateMessageMapping, BXPrivateMessageMappingCollection, BXPrivateMessageMapping.Scheme>
	{
		#region Constructor
		/// <summary>
		/// Typed collection returned by list queries such as GetList in Update.
		/// </summary>
		public BXPrivateMessageMappingCollection()
			: base()
		{
		}
		#endregion
	}
}
