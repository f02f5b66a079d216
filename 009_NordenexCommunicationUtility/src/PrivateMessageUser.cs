#region Using Directives

using System;
using System.Data;

using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.DataLayer;

#endregion

namespace Nordenex.CommunicationUtility
{
    /// <summary>
    /// Represents a business entity <see cref="BXPrivateMessageUser"/> that identifies user in the Nordenex.CommunicationUtility context.
    /// </summary>
    public class BXPrivateMessageUser : BXEntity<BXPrivateMessageUser, BXPrivateMessageUserCollection, BXPrivateMessageUser.Scheme>
    {
        /// <summary>
        /// Filled in by VerifyEntry.
        /// </summary>
        private BXUser user;

        #region .ctor

        /// <summary>
        /// Initialize a new instance of <see cref="BXPrivateMessageUser"/>
        /// </summary>
        public BXPrivateMessageUser()
        {
        }

        /// <summary>
        /// Initialize a new instance of <see cref="BXPrivateMessageUser"/>
        /// </summary>
        /// <param name="encoder">Encoder to determine behavior for InputText and LongInputText fields.</param>
        public BXPrivateMessageUser(IBXTextEncoder encoder)
            : base(encoder)
        {
        }

        #endregion .ctor

        #region Overridable

        /// <summary>
        /// Module identifier
        /// </summary>
        public override string ModuleId { get { return "CommunicationUtility"; } }

        /// <summary>
        /// Entity identifier
        /// </summary>
        public override string EntityId { get { return "PrivateMessageUser"; } }

        #endregion Overridable

        #region Properties

        /// <summary>
        /// Gets or sets the BXPrivateMessageUser id.
        /// </summary>
        public int Id
        {
            // The same id is the user's id. VerifyEntry looks up BXUser by it, and the User field
            // joins ID to ID.
            get { return this.GetValue<int>("ID"); }
            set { this.SetValue("ID", value); }
        }

        /// <summary>
        /// Total count of the user's private messages in any message folder.
        /// </summary>
        public int MessageCount
        {
            // There is no setter, so the value is only read from the stored row.
            get { return this.GetValue<int>("MessageCount"); }
        }

        /// <summary>
        /// The date when the last message was received.
        /// </summary>
        public DateTime LastMessageDate
        {
            get { return this.GetValue<DateTime>("LastMessageDate"); }
        }

        /// <summary>
        /// Identifier of the last private message user was notified with e-mail about.
        /// </summary>
        public long LastNotifiedMessageId
        {
            get { return this.GetValue<long>("LastNotifiedMessageId"); }
            set { this.SetValue("LastNotifiedMessageId", value); }
        }

        /// <summary>
        /// Indicates whether the user should be sent e-mail notifications about the new private messages.
        /// </summary>
        public bool NotifyByEmail
        {
            get { return this.GetValue<bool>("NotifyByEmail"); }
            set { this.SetValue("NotifyByEmail", value); }
        }

        /// <summary>
        /// Gets the user that this BXPrivateMessageUser belongs to.
        /// </summary>
        public BXUser User
        {
            get
            {
                // Joined through the scheme's "User" field, which maps this ID onto the user's ID.
                return this.GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("User", "User", "ID");
            }
        }

        #endregion Properties

        #region Synchronization

        /// <summary>
        /// Synchronizes user PM info based on the message, topic, and folder mappings.
        /// </summary>
        internal static void Synchronize(int userId, BXSqlConnection conn, BXSqlTransaction trans)
        {
            // Only positive user ids are accepted.
            if (userId <= 0)
                throw new ArgumentOutOfRangeException("userId");

            // With no connection a standalone command is created. Otherwise it is built on conn,
            // and trans is passed to InTransaction.
            using (BXSqlCommand cmd = (conn == null ? new BXSqlCommand() : conn.CreateCommand()).InTransaction(trans))
            {
                cmd.CommandText = "PrivateMessages_SynchronizeUser";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.AddParameter("@UserId", SqlDbType.Int, userId);
                cmd.ExecuteNonQuery();
            }
        }

        #endregion Synchronization

        #region Delete

        /// <summary>
        /// When overridden in a derived class perfoms deletion of the additional entities related with the BXPrivateMessageUser.
        /// </summary>
        /// <param name="conn">An instance of the BXSqlConnection class.</param>
        /// <param name="trans">An instance of the BXSqlTransaction class.</param>
        protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
        {
            // Unlike Synchronize, this requires a non-null conn.
            using (BXSqlCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                // Both deletes run in one batch under the caller's transaction, and each is keyed
                // by this entity's Id.
                cmd.CommandText = @"
                    DELETE FROM b_PrivateMessageMappings
                    WHERE UserId = @UserId;
                    DELETE FROM b_PrivateMessageFolders 
                    WHERE UserId = @UserId;";
                cmd.AddParameter("@UserId", SqlDbType.Int, this.Id);
                cmd.ExecuteNonQuery();
            }
        }

        #endregion Delete

        #region Validation

        /// <summary>
        /// Validates BXPrivateMessageUser within modification context.
        /// </summary>
        protected override BXModifyStatus VerifyEntry()
        {
            // Validation fails unless a BXUser exists with the same Id.
            this.user = BXUser.GetById(this.Id);
            if (this.user == null)
                return new BXModifyStatus(BXModifyStatusResult.ValidationError,
                    new Exception(BXCommunicationUtilityModule.GetMessage("InvalidEntry.InvalidUser")));

            return base.VerifyEntry();
        }

        #endregion Validation

        #region Scheme

        /// <summary>
        /// Represents a scheme for the BXPrivateMessageUser.
        /// </summary>
        public class Scheme : BXScheme<BXPrivateMessageUser.Scheme>
        {
            /// <summary>
            /// The alias is shared by SetTable and the User join and must stay the same in both.
            /// </summary>
            private const string tableAlias = "PMU";

            #region .cctor

            /// <summary>
            /// Runs once per type, before the first use of Scheme.
            /// </summary>
            static Scheme()
            {
                //Table
                SetTable("b_PrivateMessageUser", tableAlias);

                //Id
                AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, false));

                //MessageCount
                AddField("MessageCount", new BXTableField("MessageCount", SqlDbType.Int, false, 0));
                //LastMessageDate
                AddField("LastMessageDate", new BXTableField("LastMessageDate", SqlDbType.DateTime, false, System.Data.SqlTypes.SqlDateTime.MinValue));
                //NotifyByEmail
                AddField("NotifyByEmail", new BXTableField("NotifyByEmail", SqlDbType.Bit, false, 0));
                //LastNotifiedMessageId
                AddField("LastNotifiedMessageId", new BXTableField("LastNotifiedMessageId", SqlDbType.BigInt, true));

                //User
                AddField("User", new BXSchemeField("User", typeof(BXUser),
                    new BXSchemeFieldBase.BXAssignField(SelectField("ID"), "ID", tableAlias, false)));
            }

            #endregion .cctor

            #region Properties

            /// <summary>
            /// Gets the id of the user's message settings.
            /// </summary>
            public BXSchemeFieldBase Id { get { return GetField("ID"); } }
            /// <summary>
            /// Gets a value that indicates whether the user should be sent e-mail notifications about the new private messages.
            /// </summary>
            public BXSchemeFieldBase NotifyByEmail { get { return GetField("NotifyByEmail"); } }
            /// <summary>
            /// Gets a value that determines identifiet of the last private message user was notified with e-mail about.
            /// </summary>
            public BXSchemeFieldBase LastNotifiedMessageId { get { return GetField("LastNotifiedMessageId"); } }
            /// <summary>
            /// Gets the total count of the user's private messages in any message folder.
            /// </summary>
            public BXSchemeFieldBase MessageCount { get { return GetField("MessageCount"); } }
            /// <summary>
            /// Gets the date of the message received last.
            /// </summary>
            public BXSchemeFieldBase LastMessageDate { get { return GetField("LastMessageDate"); } }

            /// <summary>
            /// Gets a scheme for the user that this entity belongs to.
            /// </summary>
            public BXUser.Scheme User { get { return ((BXSchemeField)GetField("User")).Scheme as BXUser.Scheme; } }

            #endregion Properties
        }

        #endregion Scheme
    }

    /// <summary>
    /// Represents a collection of the BXPrivateMessageUserCollection.
    /// </summary>
    public class BXPrivateMessageUserCollection : BXEntityCollection<BXPrivateMessageUser, BXPrivateMessageUserCollection, BXPrivateMessageUser.Scheme>
    {
        /// <summary>
        /// Initialize a new instance of <see cref="BXPrivateMessageUserCollection"/>
        /// </summary>
        public BXPrivateMessageUserCollection()
        {
        }
    }
}
