/*
 * Maps a row of b_PrivateMessages to an entity with typed properties, lazily joined topic, sender
 * and file objects, and create/delete hooks. VerifyEntry rejects a message whose topic cannot be
 * loaded. Inside the create transaction, the sender's LastMessageDate is set, and a topic without
 * a first message records this one as its first. Deleting a topic's first message resets that
 * marker to 0. After either operation succeeds, topic, user and mapping data are resynchronized.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Diagnostics.CodeAnalysis;

using Nordenex;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.Configuration;
using Nordenex.DataLayer;

namespace Nordenex.CommunicationUtility
{
	public class BXPrivateMessage : BXEntity<BXPrivateMessage, BXPrivateMessageCollection, BXPrivateMessage.Scheme>
	{
		#region Constructor, destructors and Initializer

		public BXPrivateMessage()
		{
		}

		public BXPrivateMessage(Nordenex.Services.Text.IBXTextEncoder encoder)
			: base(encoder)
		{ 
		}

		#endregion

		#region IBXEntity implementation

		protected override string CustomFieldsKey
		{
			get	{	return GetCustomFieldsKey(); }
		}

		/// <summary>
		/// Ignores id and returns a constant, so every message gets the same custom-field key.
		/// </summary>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return "PrivateMessage";
		}

		#endregion

		public override string ModuleId { get { return "CommunicationUtility"; } }
		public override string EntityId { get { return "PrivateMessage"; } }

		public long Id { get { return base.GetValue<long>("ID"); } set { SetValue("ID", value); } }
		public int FromId
		{
			get	{ return base.GetValue<int>("FromId"); }
			set
			{
				SetValue("FromId", value, true);
				// Removes the FromUser entry, the key GetJoinedEntity is given, so a sender loaded
				// for the old FromId is not returned after the id changes.
				if (values.ContainsKey("FromUser"))
					values.Remove("FromUser");
			}
		}
		public int TopicId
		{
			get { return base.GetValue<int>("TopicId"); }
			set
			{
				SetValue("TopicId", value, true);
				// Same reason as in FromId: a topic loaded for the old TopicId must not survive
				// the change. FileId does the same for File.
				if (values.ContainsKey("Topic"))
					values.Remove("Topic");
			}
		}
		public int FileId
		{
			get { return base.GetValue<int>("FileId");  }
			set
			{ 
				SetValue("FileId", value, true);
				if (values.ContainsKey("File"))
					values.Remove("File");
			}
		}

		public BXPrivateMessageTopic Topic	{	get { return GetJoinedEntity<BXPrivateMessageTopic, BXPrivateMessageTopicCollection, BXPrivateMessageTopic.Scheme>("Topic", "Topic", "TopicId");	}	}
		public BXPrivateMessageUser FromUser	{	get { return GetJoinedEntity<BXPrivateMessageUser, BXPrivateMessageUserCollection, BXPrivateMessageUser.Scheme>("FromUser", "FromUser", "FromId");	}	}
		public BXFile File { get { return GetJoinedEntity<BXFile, BXFileCollection, BXFile.Scheme>("File", "File", "FileId"); } }
		/// <summary>
		/// The getter returns TextEncoder output while the setter stores the raw string, so reading
		/// back need not give what was assigned. Body works the same way.
		/// </summary>
		public string FromUserName	{	get { return TextEncoder.Encode(base.GetValue<string>("FromUserName")); }	set { SetValue("FromUserName", value); }	}
		public string Body			{	get { return TextEncoder.Encode(base.GetValue<string>("Body")); }	set { SetValue("Body", value); }	}
		public DateTime SentDate	{	get { return base.GetValue<DateTime>("SentDate"); }	set { SetValue("SentDate", value); }	}
		public bool		IsSystem	{	get { return base.GetValue<bool>("IsSystem"); }	set { SetValue("IsSystem", value); }	}

		BXPrivateMessageTopic topic;

		/// <summary>
		/// Returns without any update when the topic cannot be loaded. Otherwise both UPDATE
		/// statements go into one command, which runs in trans.
		/// </summary>
		protected override void CreateAdditionalEntities(Nordenex.DataLayer.BXSqlConnection conn, Nordenex.DataLayer.BXSqlTransaction trans)
		{
			topic	=	BXPrivateMessageTopic.GetById(this.TopicId);
			if (topic == null)
				return;

			using (BXSqlCommand cmd = conn.CreateCommand())
			{
				cmd.Transaction = trans;
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = "UPDATE b_PrivateMessageUser SET LastMessageDate = @LastMessageDate WHERE ID = @UserId";
				// A FirstMessageId of 0 marks a topic with no first message, and it is the value
				// that DeleteAdditionalEntities writes back. Example: message 120 from user 5 in
				// topic 7 with FirstMessageId 0 gives topic 7 FirstMessageId 120 and gives user 5
				// this SentDate as LastMessageDate.
				if (topic.FirstMessageId == 0)
				{
					cmd.AddParameter("@MessageId", SqlDbType.BigInt, this.Id);
					cmd.AddParameter("@TopicId", SqlDbType.Int, this.TopicId);
					cmd.CommandText += "; UPDATE b_PrivateMessageTopics SET FirstMessageId = @MessageId WHERE ID = @TopicId";
				}

				cmd.AddParameter("@UserId", SqlDbType.Int, this.FromId);
				cmd.AddParameter("@LastMessageDate", SqlDbType.DateTime, this.SentDate);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Called after the create succeeds, outside the create transaction's command, for this
		/// message's TopicId and FromId.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			BXPrivateMessageTopic.Synchronize(this.TopicId, null);
			BXPrivateMessageUser.Synchronize(this.FromId, null, null);
			BXPrivateMessageMapping.Synchronize(this.TopicId, true, null);
		}

		protected override void DeleteAdditionalEntities(Nordenex.DataLayer.BXSqlConnection conn, Nordenex.DataLayer.BXSqlTransaction trans)
		{
			topic = BXPrivateMessageTopic.GetById(this.TopicId);
			if (topic == null)
				return;

			// Only the topic's first message clears the marker; deleting any other message leaves
			// it alone. After the reset, the next message created in that topic becomes its first.
			if (topic.FirstMessageId == this.Id)
			{
				using (BXSqlCommand cmd = conn.CreateCommand().InTransaction(trans))
				{
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = "UPDATE b_PrivateMessageTopics SET FirstMessageId = 0 WHERE ID = @TopicId";
					cmd.AddParameter("@TopicId", SqlDbType.Int, this.TopicId);
					cmd.ExecuteNonQuery();
				}
			}
		}

		protected override void DeleteAfterSuccess()
		{
			BXPrivateMessageTopic.Synchronize(this.TopicId, null);
			BXPrivateMessageUser.Synchronize(this.FromId, null, null);
			BXPrivateMessageMapping.Synchronize(this.TopicId, true, null);
		}

		BXPrivateMessageTopic _topic;
		/// <summary>
		/// Returns an error status carrying the localized InvalidEntry.TopicNotFound text when
		/// TopicId matches no topic. Otherwise the base checks decide.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			_topic = BXPrivateMessageTopic.GetById(this.TopicId);
			if (_topic == null)
				return new BXModifyStatus(BXModifyStatusResult.Error, new Exception(BXCommunicationUtilityModule.GetMessage("InvalidEntry.TopicNotFound")));

			return base.VerifyEntry();
		}

		/// <summary>
		/// GetNames returns all nine constants, with PMessagesFolderManage placed before
		/// PMessagesOwnTopicDelete rather than in declaration order.
		/// </summary>
		public static class Operations
		{	
			public const string PMessagesRead = "PMessagesRead";
			public const string PMessagesReply = "PMessagesReply";
			public const string PMessagesTopicCreate = "PMessagesTopicCreate";
			public const string PMessagesMessageEdit = "PMessagesMessageEdit";
			public const string PMessagesTopicEdit = "PMessagesTopicEdit";
			public const string PMessagesOwnMessageEdit = "PMessagesOwnMessageEdit";
			public const string PMessagesOwnTopicEdit = "PMessagesOwnTopicEdit";
			public const string PMessagesOwnTopicDelete = "PMessagesOwnTopicDelete";
			public const string PMessagesFolderManage = "PMessagesFolderManage";

			public static string[] GetNames()
			{ 
				return new string[] {PMessagesRead, PMessagesReply, PMessagesTopicCreate, PMessagesMessageEdit, PMessagesTopicEdit, PMessagesOwnMessageEdit, PMessagesOwnTopicEdit, PMessagesFolderManage, PMessagesOwnTopicDelete};
			}
		}

		public class Scheme : Nordenex.DataLayer.BXScheme<BXPrivateMessage.Scheme>
		{
			#region Constructor and Initializer

			private const string tableAlias = "PM";
			/// <summary>
			/// A static constructor runs once for the type. It registers the table under alias PM,
			/// the eight columns, and three join fields whose joined tables use the aliases PMT,
			/// PMU and PMF.
			/// </summary>
			static Scheme()
			{	
				SetTable("b_PrivateMessages", tableAlias);
				
				AddField("ID", new BXTableField("ID", SqlDbType.BigInt, 0, false, true, true));
				AddField("FromId", new BXTableField("FromId", SqlDbType.Int, false));
				AddField("TopicId", new BXTableField("TopicId", SqlDbType.Int, false));
				// FileId is the only nullable foreign key; the File join is registered below.
				AddField("FileId", new BXTableField("FileId", SqlDbType.Int, true));
				AddField("FromUserName", new BXTableField("FromUserName", SqlDbType.NVarChar, 256, false));
				AddField("Body", new BXTableField("Body", SqlDbType.NVarChar, false));
				AddField("SentDate", new BXTableField("SentDate", SqlDbType.DateTime, false));
				AddField("IsSystem", new BXTableField("IsSystem", SqlDbType.Bit, false));

				AddField("Topic", new BXSchemeField("Topic", typeof(BXPrivateMessageTopic),  new BXSchemeField.BXAssignField(SelectField("TopicId"), "ID", "PMT", false)));
				// A left join keeps message rows whose FromId matches no user row. The Topic join
				// above passes no join type.
				AddField("FromUser", new BXSchemeField("FromUser", typeof(BXPrivateMessageUser),  new BXSchemeField.BXAssignField(SelectField("FromId"), "ID", "PMU", false, BXSchemeJoinType.Left)));
				// The file is left-joined because FileId may be null.
				AddField("File", new BXSchemeField("File", typeof(BXFile),  new BXSchemeField.BXAssignField(SelectField("FileId"), "ID", "PMF", false, BXSchemeJoinType.Left)));
				
			}

			#endregion

			#region Scheme Members
			public BXSchemeFieldBase Id				{ get { return GetField("ID"); } }
			/// <summary>
			/// The three foreign-key fields are internal, so code outside this assembly cannot
			/// address them through this scheme.
			/// </summary>
			internal BXSchemeFieldBase FromId		{ get { return GetField("FromId"); } }
			internal BXSchemeFieldBase TopicId		{ get { return GetField("TopicId"); } }
			internal BXSchemeFieldBase FileId		{ get { return GetField("FileId"); } }
			public BXSchemeFieldBase FromUserName	{ get { return GetField("FromUserName"); } }
			public BXSchemeFieldBase Body			{ get { return GetField("Body"); } }
			public BXSchemeFieldBase SentDate		{ get { return GetField("SentDate"); } }
			public BXSchemeFieldBase IsSystem		{ get { return GetField("IsSystem"); } }

			/// <summary>
			/// The as cast yields null rather than throwing when the joined scheme is another type.
			/// The BXSchemeField cast throws if the field is some other kind.
			/// </summary>
			public BXPrivateMessageUser.Scheme FromUser { get { return ((BXSchemeField)GetField("FromUser")).Scheme as BXPrivateMessageUser.Scheme; } }
			public BXPrivateMessageTopic.Scheme Topic { get { return ((BXSchemeField)GetField("Topic")).Scheme as BXPrivateMessageTopic.Scheme; } }
			public BXFile.Scheme File { get { return ((BXSchemeField)GetField("File")).Scheme as BXFile.Scheme; } }

			#endregion
		}
	}

	/// <summary>
	/// Typed collection named in the entity base's type arguments; it adds no members.
	/// </summary>
	public class BXPrivateMessageCollection : Nordenex.DataLayer.BXEntityCollection<BXPrivateMessage, BXPrivateMessageCollection, BXPrivateMessage.Scheme>
	{}
}
