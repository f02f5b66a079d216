/*
 * Maps a private-message folder owned by one user to the b_PrivateMessageFolders table and adds
 * the folder operations around it. Creating a folder first makes sure a BXPrivateMessageUser row
 * exists for the owner, then inserts the folder and, when Sort is 0, places it after the owner's
 * other folders. Clearing or deleting a folder detaches its message mappings and then
 * resynchronizes the owner through BXPrivateMessageUser.Synchronize. The internal helpers either
 * reuse a caller's connection and transaction or open and close their own connection.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex;

namespace Nordenex.CommunicationUtility
{
    public class BXPrivateMessageFolder : BXEntity<BXPrivateMessageFolder, BXPrivateMessageFolderCollection, BXPrivateMessageFolder.Scheme>
    {
        public class Scheme : BXScheme<BXPrivateMessageFolder.Scheme>
        {
            private const string tableAlias = "PMF";
            static Scheme()
            {
                SetTable("b_PrivateMessageFolders", tableAlias);
                AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
                AddField("Title", new BXTableField("Title", SqlDbType.NVarChar, 256, false));
                AddField("TopicsCount", new BXTableField("TopicsCount", SqlDbType.Int, false, 0));
                AddField("UserId", new BXTableField("UserId", SqlDbType.Int, false));
                AddField("Sort", new BXTableField("Sort", SqlDbType.Int,false,0));
                // Joins UserId to the ID column of BXPrivateMessageUser under the alias PMU, which
                // is what the User property and Scheme.User read through.
                AddField("User", new BXSchemeField("User", typeof(BXPrivateMessageUser), new BXSchemeFieldBase.BXAssignField(SelectField("UserId"), "ID", "PMU",false)));
            }

            public BXSchemeFieldBase Id { get { return GetField("ID"); } }
            public BXSchemeFieldBase Title { get { return GetField("Title"); } }
            public BXSchemeFieldBase TopicsCount { get { return GetField("TopicsCount"); } }
            public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
            public BXPrivateMessageUser.Scheme User
            {
                get
                {
                    return ((BXSchemeField)GetField("User")).Scheme as BXPrivateMessageUser.Scheme;
                }
            }
        }

        public BXPrivateMessageFolder() : base() { }
        public BXPrivateMessageFolder(IBXTextEncoder encoder) : base(encoder) { }

        public override string ModuleId { get { return "CommunicationUtility"; } }
        public override string EntityId { get { return "PrivateMessageFolder"; } }

        /// <summary>
        /// Runs the PrivateMessages_SynchronizeFolder stored procedure for one folder, on the
        /// caller's connection and transaction when one is given; a folderId of zero or less is
        /// rejected before any connection is opened.
        /// </summary>
        internal static void Synchronize(int folderId, BXSqlConnection conn, BXSqlTransaction trans)
        {
            if (folderId <= 0) throw new ArgumentOutOfRangeException("folderId");
            bool connectionCreated = false;
            try
            {
                // A null connection means no caller owns one, so a new connection is opened here
                // and marked for closing in the finally block; a caller's connection is left open.
                if (conn == null)
                {
                    connectionCreated = true;
                    conn = new BXSqlConnection();
                    conn.Open();
                }
                BXSqlCommand cmd = new BXSqlCommand();
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.CommandText = "PrivateMessages_SynchronizeFolder";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.AddParameter("@FolderId", System.Data.SqlDbType.Int, folderId);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                if (connectionCreated && conn != null)
                {
                    conn.Close();
                    conn = null;
                }
            }
        }

        public int Id
        {
            get { return GetValue<int>("ID"); }
            set { SetValue("ID", value); }
        }
        public int TopicsCount
        {
            get { return GetValue<int>("TopicsCount"); }
            internal set { SetValue("TopicsCount", value); }
        }
        public bool NotifyByEmail
        {
            get { return GetValue<bool>("NotifyByEmail"); }
            set { SetValue("NotifyByEmail", value); }
        }
        public int Sort
        {
            get { return GetValue<int>("Sort"); }
            set { SetValue("Sort", value); }
        }
        public string Title
        {
            // Reads return the stored title passed through TextEncoder.Encode, while the setter
            // stores the given text unchanged.
            get { return TextEncoder.Encode( GetValue<string>("Title")); }
            set { SetValue("Title", value); }
        }
        public int UserId
        {
            get { return GetValue<int>("UserId"); }
            set 
            {
                SetValue("UserId", value,true);
                // Drops any user object stored under the User key, so a user loaded for the old
                // UserId is not kept alongside the new id.
                if (values.ContainsKey("User")) values.Remove("User");
            }
        }
        public BXPrivateMessageUser User
        {
            get { return GetJoinedEntity<BXPrivateMessageUser, BXPrivateMessageUserCollection, BXPrivateMessageUser.Scheme>("User","User","UserId"); }
        }
        /// <summary>
        /// Moves every message mapping of this folder out of it by setting FolderId to 0 and
        /// Deleted to 1, then resynchronizes the owner, using the given connection and transaction
        /// or a connection of its own when conn is null.
        /// </summary>
        internal void ClearInternal(BXSqlConnection conn, BXSqlTransaction trans)
        {
            bool connectionCreated = false;
            try
            {
                if (conn == null)
                {
                    connectionCreated = true;
                    conn = new BXSqlConnection();
                    conn.Open();
                }
                using (BXSqlCommand cmd = new BXSqlCommand())
                {
                    cmd.Transaction = trans;
                    cmd.Connection = conn;
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = @"UPDATE b_PrivateMessageMappings SET FolderId = 0,Deleted = 1 WHERE FolderId = @FolderId";
                    cmd.AddParameter("@FolderId", System.Data.SqlDbType.Int, Id);

                    cmd.ExecuteNonQuery();
                }
                BXPrivateMessageUser.Synchronize(UserId, conn, trans);
            }
            finally
            {
                if (connectionCreated && conn != null)
                {
                    conn.Close();
                    conn = null;
                }
            }
            // Runs only when the update and the synchronize call returned without throwing, so the
            // in-memory count is not reset after a failure.
            TopicsCount = 0;
        }

        /// <summary>
        /// Runs the clear on a connection of its own with no transaction.
        /// </summary>
        public void Clear()
        {
            ClearInternal(null, null);
        }

        /// <summary>
        /// Asks the PrivateMessages_FoldersChangeSort procedure to move the given folders up or
        /// down for the signed-in user; it does nothing when the current identity's Id is zero or
        /// negative.
        /// </summary>
        public static void Move(string[] ids, bool up)
        {
            int userId = ((BXIdentity)BXPrincipal.Current.Identity).Id;
            if (userId <= 0) return;
            using (BXSqlConnection conn = new BXSqlConnection())
            using (BXSqlCommand cmd = new BXSqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "PrivateMessages_FoldersChangeSort";
                // All ids travel as one comma-separated string, e.g. {"3", "7"} becomes "3,7".
                cmd.AddParameter("@FolderIds", SqlDbType.NVarChar, string.Join(",", ids));
                cmd.AddParameter("@UserId", SqlDbType.Int, userId);
                cmd.AddParameter("@Up", SqlDbType.Bit, up ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Detaches the folder's mappings on the same connection and transaction the delete was
        /// given.
        /// </summary>
        protected override void DeleteAdditionalEntities(BXSqlConnection conn,BXSqlTransaction trans)
        {
            ClearInternal(conn, trans);            
        }

        /// <summary>
        /// Throws when no BXUser exists for UserId; otherwise ensures a BXPrivateMessageUser with
        /// the same Id exists, creating one with NotifyByEmail off in the caller's transaction,
        /// before the folder row itself is inserted by the base Create.
        /// </summary>
        public override void Create(BXSqlConnection conn, BXSqlTransaction trans)
        {
            BXUser user = BXUser.GetById(UserId);
            if (user == null) throw new Exception("User does not exists");
            BXPrivateMessageUser owner = BXPrivateMessageUser.GetById(UserId);
            if (owner == null)
            {
                owner = new BXPrivateMessageUser();
                owner.Id = UserId;
                owner.NotifyByEmail = false;
                owner.Save(conn, trans);
            }

            base.Create(conn, trans);
        }

        protected override void DeleteAfterSuccess()
        {
            // Refreshes the owner after a delete on a separate connection without a transaction.
            BXPrivateMessageUser.Synchronize(UserId, null, null);
        }
        /// <summary>
        /// A Sort of 0 puts the folder last: the row is set to the owner's largest Sort plus 10.
        /// With other folders at 10 and 20, the new row, already stored with 0, gets 30; as the
        /// owner's only folder it gets 10. Only the database row changes here; this object's Sort
        /// stays 0.
        /// </summary>
        protected override void CreateAfterSuccess()
        {
            if (Sort == 0)
            {
                using (BXSqlConnection conn = new BXSqlConnection())
                {
                    using (BXSqlCommand cmd = new BXSqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText =
@"declare @max int; SELECT @max = MAX(Sort) from b_PrivateMessageFolders where UserId = @UserId;
                                                UPDATE b_PrivateMessageFolders SET Sort = @max+10 WHERE ID=@FolderId";
                        cmd.AddParameter("@FolderId", SqlDbType.Int, this.Id);
                        cmd.AddParameter("@UserId", SqlDbType.Int, this.UserId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }
    }

    public class BXPrivateMessageFolderCollection : BXEntityCollection<BXPrivateMessageFolder, BXPrivateMessageFolderCollection, BXPrivateMessageFolder.Scheme> { }
}
