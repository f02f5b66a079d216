/*
 * Links a blog-side record to a system user. Each BXBlogUser row uses the system user's id as its
 * own Id and carries a post count. EnsureCreated inserts such a row on demand, and the Synchronize
 * overloads pass a user id and blog id to the BlogUser_Synchronize stored procedure. The User
 * property resolves the linked BXUser once and caches it in the entity's value store. Scheme maps
 * the b_BlogUser table and its join to users, and PublicFacade loads the blog user in Init and
 * writes it with the profile's transaction in Save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Nordenex.Blog;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.Services.User;

namespace Nordenex.Blog
{
    public class BXBlogUser : BXEntity<BXBlogUser, BXBlogUserCollection, BXBlogUser.Scheme>
    {
        public BXBlogUser() : base() { }
        public BXBlogUser(IBXTextEncoder textEncoder) : base(textEncoder) { }

        public override String ModuleId
        {
            get { return BXBlogModuleConfiguration.Id; }
        }

        public override String EntityId
        {
            get { return "BlogUser"; }
        }



        #region Static methods

        /// <summary>
        /// Safe to call repeatedly: a row already present for the id is left untouched, otherwise a
        /// new entity with only Id set is saved. A non-positive id throws before any lookup.
        /// </summary>
        public static void EnsureCreated(Int32 sysUserId)
        {
            if (sysUserId <= 0) { throw new ArgumentException("Must not be less or equals 0!", "sysUserId"); }
            BXBlogUser blogUser = GetById(sysUserId);
            if (blogUser != null) { return; }

            blogUser = new BXBlogUser();
            blogUser.Id = sysUserId;
            blogUser.Save();
        }

        [Obsolete]
        public static void Synchronize(Int32 userId, Int32 blogId, BXSqlConnection connection)
        {
            if (userId <= 0) { throw new ArgumentException("Must not be less or equals 0!", "userId"); }
            if (connection == null) { throw new ArgumentNullException("connection"); }
             
            BXSqlCommand command = new BXSqlCommand();
            command.Connection = connection;
            command.CommandText = "BlogUser_Synchronize";
            command.CommandType = CommandType.StoredProcedure;
            command.AddParameter("@UserId", SqlDbType.Int, userId);
            command.AddParameter("@BlogId", SqlDbType.Int, blogId);
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// Runs on the caller's connection and enlists the command in tran, so the procedure
        /// commits or rolls back together with the caller's work; blogId is passed through without
        /// a range check.
        /// </summary>
        public static void Synchronize(Int32 userId, Int32 blogId, BXSqlConnection con, BXSqlTransaction tran)
        {
            if (userId <= 0) { throw new ArgumentException("Must not be less or equals 0!", "userId"); }

            using (BXSqlCommand cmd = new BXSqlCommand("BlogUser_Synchronize", con).InTransaction(tran))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.AddParameter("@UserId", SqlDbType.Int, userId);
                cmd.AddParameter("@BlogId", SqlDbType.Int, blogId);
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Opens its own connection, closed when the using block ends, and delegates to the
        /// connection overload, so the call runs outside any transaction and userId is checked only
        /// after the connection is open.
        /// </summary>
        public static void Synchronize(Int32 userId, Int32 blogId)
        {
            using (BXSqlConnection con = new BXSqlConnection())
            {
                con.Open();

                Synchronize(userId, blogId, con);
            }
        }

        #endregion

        #region Properties

        public Int32 Id
        {
            get { return GetValue<Int32>("Id"); }
            set 
            {
                // Id is the key shared with the system user, so it is fixed once the entity is
                // stored; removing the cached "User" entry makes the User property look up the
                // newly assigned user on its next read.
                if (!IsNew) { throw new InvalidOperationException("Id can be set for new entities only!"); }
                SetValue("Id", value);
                Values.Remove("User");
            }
        }
        public Int32 PostCount
        {
            get { return GetValue<Int32>("PostCount"); }
            set { SetValue("PostCount", value); }
        }

        public BXUser User
        {
            get
            {
                // A loaded, unmodified entity first tries the user supplied by the query's join;
                // new or dirty entities, or a missing join, fall back to BXUser.GetById when Id is
                // positive.
                Object obj;

                if (values.TryGetValue("User", out obj)) { return (obj as BXUser); }

                BXUser user = null;
                if (IsNew || IsDirty || !TryResolveSingleJoin<BXUser, BXUserCollection, BXUser.Scheme>("User", ref user))
                {
                    if (Id > 0)
                    {
                        user = BXUser.GetById(Id, TextEncoder);
                    }
                }

                // A miss is cached as a bare object so later reads skip the lookup; the as-cast at
                // the top turns that marker back into null.
                values["User"] = user ?? (object)new object();
                return user;
            }
        }

        /// <summary>
        /// Returns String.Empty rather than null when there is no linked user, for example on a new
        /// entity whose Id is still 0.
        /// </summary>
        public String GetUserName()
        {
            BXUser user = User;
            if (user == null) { return String.Empty; }

            return user.UserName;
        }

        #endregion
        #region Scheme
        public class Scheme : BXScheme<Scheme>
        {
            static Scheme()
            {
                SetTable("b_BlogUser", "BlogUser");
                AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, false));
                AddField("PostCount", new BXTableField("PostCount", SqlDbType.Int, false, 0)); 

                // Declares the User join, matching this table's Id to the user table's ID under
                // alias BU; TryResolveSingleJoin in the User property reads from it.
                AddField("User", new BXSchemeField("User", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "ID", "BU", false)));
            }
            public BXSchemeFieldBase Id { get { return GetField("ID"); } }
            public BXSchemeFieldBase PostCount { get { return GetField("PostCount"); } }
            public BXUser.Scheme User { get { return ((BXSchemeField)GetField("User")).Scheme as BXUser.Scheme; } }
        }

        #endregion
        #region Public

        public class PublicFacade : BXUserProfilePublicFacade
        {
            #region Properties

            private BXBlogUser _user;
            public BXBlogUser BlogUser { get { return _user; } }

            #endregion

            public override void Init()
            {
                // Loads the blog user whose Id equals the profile's UserId; for a missing or new
                // profile user a blank entity is used instead, so BlogUser is never null after
                // Init.
                _user = (User != null && !User.IsNew) ? GetById(User.UserId, BXTextEncoder.EmptyTextEncoder) : null;
                _user = _user ?? new BXBlogUser(BXTextEncoder.EmptyTextEncoder);
            }

            public override void Save(BXSqlTransaction transaction)
            {
                // A blank entity from Init only receives its Id here, once the profile user has a
                // positive id; a null transaction also passes a null connection to Save.
                if (User == null || User.UserId <= 0) { throw new InvalidOperationException("User is not defined!"); }
                if (_user.IsNew) { _user.Id = User.UserId; }

                _user.Save((transaction != null) ? transaction.Connection : null, transaction);
            }
        }

        #endregion
    }
    public class BXBlogUserCollection : BXEntityCollection<BXBlogUser, BXBlogUserCollection, BXBlogUser.Scheme>
    {
        public BXBlogUserCollection() : base() { }
    }
}
