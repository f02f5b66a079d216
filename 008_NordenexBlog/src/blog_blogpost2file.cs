/*
 * Maps a link between a stored file and a blog, post and user onto the b_BlogFile table, and runs
 * the stored procedures that save, synchronize and delete those links. The nested Scheme's static
 * constructor registers the column fields and the navigation fields that join on them. The
 * entity's properties read and write values under those same keys, and setters drop a cached
 * joined entity when its key changes. Create and Synchronize open, commit and close their own
 * connection and transaction only when no connection is passed; otherwise they run inside the
 * caller's. Delete and DeletePostFiles pick one filter by precedence and send only that parameter.
 */
using System;
using System.Data;
using System.Text;
using System.Web;
using System.Collections.Generic;
using System.IO;
using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.IO;

namespace Nordenex.Blog
{
	/// <summary>
	/// Scheme BXBlogPost2File.
	/// </summary>
	public class BXBlogPost2File : Nordenex.DataLayer.BXLinkedEntity<BXBlogPost2File, BXBlogPost2FileCollection, BXBlogPost2File.Scheme>
	{
		#region Scheme

		/// <summary>
		/// Scheme class BXBlogPost2File.
		/// </summary>
		public class Scheme : Nordenex.DataLayer.BXScheme<Nordenex.Blog.BXBlogPost2File.Scheme>
		{
            /// <summary>
            /// This is a static constructor. Provides initialization scheme BlogFile.
            /// </summary>
			static Scheme()
			{
				// Fill scheme. Set table b_BlogFile
				SetTable("b_BlogFile", "BlogFile");

                // The File navigation field below joins this Id to the file's ID column, so a
                // link's Id is the same value as its file's ID.
                AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, false));
                AddField("UserId", new BXTableField("UserId", SqlDbType.Int, false));
                AddField("BlogId", new BXTableField("BlogId", SqlDbType.Int, false));
                AddField("PostId", new BXTableField("PostId", SqlDbType.Int, true));
                AddField("FileName", new BXTableField("FileName", SqlDbType.NVarChar, 255, true));
                AddField("Folder", new BXTableField("Folder", SqlDbType.NVarChar, 255, true));
                AddField("FileSize", new BXTableField("FileSize", SqlDbType.Int, true));
                // Each navigation field joins one of this scheme's columns to the ID column of the
                // target scheme, with a different short string (F, U, B, P) for each join.
                AddField("File", new BXSchemeField("File", typeof(BXFile), new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "ID", "F", false)));
                AddField("User", new BXSchemeField("User", typeof(BXBlogUser), new BXSchemeFieldBase.BXAssignField(SelectField("UserId"), "ID", "U", false)));
                AddField("Blog", new BXSchemeField("Blog", typeof(BXBlog), new BXSchemeFieldBase.BXAssignField(SelectField("BlogId"), "ID", "B", false)));
                AddField("Post", new BXSchemeField("Post", typeof(BXBlogPost), new BXSchemeFieldBase.BXAssignField(SelectField("PostId"), "ID", "P", false)));
			}

			/// <summary>
			/// Gets field "Id".
			/// </summary>
			public BXSchemeFieldBase Id
			{
				get { return GetField("Id"); }
			}
            /// <summary>
            /// Gets scheme for navigation property "File".
            /// </summary>
            public Nordenex.IO.BXFile.Scheme File
            {
                // The key passed to GetField must match one registered in the static constructor,
                // or the cast to BXSchemeField has nothing valid to work on.
                get { return (Nordenex.IO.BXFile.Scheme)((BXSchemeField)GetField("File")).Scheme; }
            }
            /// <summary>
            /// Gets field "FileName".
            /// </summary>
            public BXSchemeFieldBase FileName
            {
                get { return GetField("FileName"); }
            }
            /// <summary>
            /// Gets field "Folder".
            /// </summary>
            public BXSchemeFieldBase Folder
            {
                get { return GetField("Folder"); }
            }
            /// <summary>
            /// Gets field "FileSize".
            /// </summary>
            public BXSchemeFieldBase FileSize
            {
                get { return GetField("FileSize"); }
            }
			/// <summary>
			/// Gets field "UserId".
			/// </summary>
			public BXSchemeFieldBase UserId
			{
				get { return GetField("UserId"); }
			}
			/// <summary>
			/// Gets scheme for navigation property "User".
			/// </summary>
			public BXBlogUser.Scheme User
			{
				get { return (Nordenex.Blog.BXBlogUser.Scheme)((BXSchemeField)GetField("User")).Scheme; }
			}
			/// <summary>
			/// Gets field "BlogId".
			/// </summary>
			public BXSchemeFieldBase BlogId
			{
				get { return GetField("BlogId"); }
			}
            /// <summary>
			/// Gets scheme for navigation property "Blog".
			/// </summary>
			public BXBlog.Scheme Blog
			{
				get { return (Nordenex.Blog.BXBlog.Scheme)((BXSchemeField)GetField("Blog")).Scheme; }
			}
			/// <summary>
			/// Gets field "PostId".
			/// </summary>
			public BXSchemeFieldBase PostId
			{
				get { return GetField("PostId"); }
			}
			/// <summary>
			/// Gets scheme for navigation property "Post".
			/// </summary>
			public BXBlogPost.Scheme Post
			{
				get { return (Nordenex.Blog.BXBlogPost.Scheme)((BXSchemeField)GetField("Post")).Scheme; }
			}
		}
		#endregion

		#region Delete
        /// <summary>
        /// Removes file by id.
        /// </summary>
        public static void Delete(int id)
        {
            // Zeros for postId and blogId leave id as the only filter, so a call with id <= 0
            // fails the guard and throws ArgumentException.
            Delete(id, 0, 0, null, null);
        }
        /// <summary>
        /// Removes file by id.
        /// </summary>
        internal static void Delete(Int32 id, Int32 postId, Int32 blogId, BXSqlConnection con, BXSqlTransaction tran)
        {
            // All three filters at zero or below is rejected before any command is built; for
            // example Delete(0, 5, 7, ...) passes and deletes by post 5.
            if (id <= 0 && postId <= 0 && blogId <= 0)
                throw new ArgumentException("At least one of blogId, postId, id must be greater than 0!");

            using (BXSqlCommand cmd = new BXSqlCommand("BlogFile_Delete", System.Data.CommandType.StoredProcedure).InTransaction(tran))
            {
                // Precedence is id, then postId, then blogId, and only one parameter is sent: with
                // id 3 and postId 5, postId is ignored.
                if (id > 0) cmd.AddParameter("@Id", SqlDbType.Int, id);
                else if (postId > 0) cmd.AddParameter("@PostId", SqlDbType.Int, postId);
                else cmd.AddParameter("@BlogId", SqlDbType.Int, blogId);
                cmd.ExecuteNonQuery();
            }
        }

        #endregion

        #region Remove Posts Files
        /// <summary>
        /// Removes posts files.
        /// </summary>
        internal static void DeletePostFiles(Int32 postId, Int32 blogId)
        {
            // Passes null connection and transaction, so the command runs with no caller
            // transaction.
            DeletePostFiles(postId, blogId, null, null);
        }
        /// <summary>
        /// Removes posts files.
        /// </summary>
        internal static void DeletePostFiles(Int32 postId, Int32 blogId, BXSqlConnection con, BXSqlTransaction tran)
        {
            // postId wins over blogId: a call with (3, 9) sends only @PostId = 3 and ignores the
            // blog.
            if (postId <= 0 && blogId <= 0)
                throw new ArgumentException("At least one of blogId and postId must be greater than 0!");

            using (BXSqlCommand cmd = new BXSqlCommand("BlogFile_DeleteFiles", System.Data.CommandType.StoredProcedure).InTransaction(tran))
            {
                if (postId > 0)
                    cmd.AddParameter("@PostId", SqlDbType.Int, postId);
                else
                    cmd.AddParameter("@BlogId", SqlDbType.Int, blogId);

                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Removes posts files.
        /// </summary>
        internal static void DeletePostFiles(int[] ids, BXSqlConnection con, BXSqlTransaction tran)
        {
            // A null or empty array throws instead of running the procedure with no ids.
            if (ids == null || ids.Length == 0)
                throw new ArgumentException("Is not defined!", "ids");

            using (BXSqlCommand cmd = new BXSqlCommand("BlogFile_DeleteFiles", System.Data.CommandType.StoredProcedure).InTransaction(tran))
            {
                StringBuilder sb = new StringBuilder();
                foreach (Int32 id in ids)
                    sb.Append("<file id=\"").Append(id.ToString()).Append("\"></file>");

                // The same BlogFile_DeleteFiles procedure as the overload above, but filtered by
                // this single Xml parameter instead of @PostId or @BlogId.
                cmd.AddParameter("@IdXml", SqlDbType.Xml, sb.ToString());
                cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region Semantics

        /// <summary>
        /// Gets module id.
        /// </summary>
        public override string ModuleId
        {
            get { return BXBlogModuleConfiguration.Id; }
        }

        /// <summary>
        /// Gets entity id.
        /// </summary>
        public override string EntityId
        {
            // Matches the name given as the second argument to SetTable in the scheme.
            get { return "BlogFile"; }
        }

        #endregion
        #region Save commands
        /// <summary>
        /// Saves an entity.
        /// </summary>
        public override void Create(BXSqlConnection con, BXSqlTransaction tran)
        {
            // check own connection and transaction
            bool ownConTran = false;

            // When con is null this method owns the connection and transaction: it commits on
            // success, rolls back and rethrows on any exception, and closes in finally. A caller
            // that passes a connection keeps commit, rollback and closing for itself.
            try
            {
                // verify own connection
                if (con == null)
                {
                    ownConTran = true;
                    con = new BXSqlConnection();
                    con.Open();
                    tran = con.BeginTransaction();
                }

                // make the command and execute
                using (BXSqlCommand cmd = new BXSqlCommand())
                {
                    cmd.Connection = con;
                    // A supplied connection with a null transaction runs the command outside any
                    // transaction.
                    if (tran != null)
                        cmd.Transaction = tran;

                    cmd.CommandText = "BlogFile_Save";
                    cmd.CommandType = CommandType.StoredProcedure;

                    // Id is sent even when it is 0, while UserId, BlogId and PostId are sent only
                    // when positive, so zero values are left out of the call.
                    cmd.AddParameter("@Id", SqlDbType.Int, Id);
                    if (UserId > 0)
                        cmd.AddParameter("@UserId", SqlDbType.Int, UserId);

                    if (BlogId > 0)
                        cmd.AddParameter("@BlogId", SqlDbType.Int, BlogId);
                    if (PostId > 0)
                        cmd.AddParameter("@PostId", SqlDbType.Int, PostId);

                    // This call always passes 1 for @Synchronize.
                    cmd.AddParameter("@Synchronize", SqlDbType.Int, 1);
                    cmd.ExecuteNonQuery();
                }

                // commit transaction
                if (ownConTran)
                    tran.Commit();
            }
            catch
            {
                // rollback transaction
                if (ownConTran && tran != null)
                    tran.Rollback();
                // throw further
                throw;
            }
            finally
            {
                // close connection
                if (ownConTran && con != null && con.State == ConnectionState.Open)
                    con.Close();
            }
        }
        #endregion

        #region Create new object

        /// <summary>
        /// Every property of an empty link reads its default, 0 or an empty string, until set or
        /// loaded.
        /// </summary>
        public BXBlogPost2File()
        {
        }

        public BXBlogPost2File(Int32 id, Int32 blogId, Int32 postId)
        {
            // BlogId is set before PostId because the BlogId setter clears PostId; new
            // BXBlogPost2File(5, 2, 9) ends with BlogId 2 and PostId 9, but the reverse order
            // would lose the 9.
            Id = id;
            BlogId = blogId;
            PostId = postId;
        }
        #endregion

        #region Synchronize

        public static void Synchronize(Int32 id, BXSqlConnection con, BXSqlTransaction tran)
        {
            // check own connection and transaction
            bool ownConTran = false;

            try
            {
                // verify own connection
                if (con == null)
                {
                    ownConTran = true;
                    con = new BXSqlConnection();
                    con.Open();
                    tran = con.BeginTransaction();
                }

                // make the command and execute
                using (BXSqlCommand cmd = new BXSqlCommand())
                {
                    cmd.Connection = con;
                    if (tran != null)
                        cmd.Transaction = tran;

                    cmd.CommandText = "BlogFile_Synchronize";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.AddParameter("@Id", SqlDbType.Int, id);

                    cmd.ExecuteNonQuery();
                }

                // commit transaction
                if (ownConTran)
                    tran.Commit();
            }
            catch
            {
                // rollback transaction
                if (ownConTran && tran != null)
                    tran.Rollback();
                // throw further
                throw;
            }
            finally
            {
                // close connection
                if (ownConTran && con != null && con.State == ConnectionState.Open)
                    con.Close();
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets "Id".
        /// </summary>
        public Int32 Id
        {
            get { return GetValueOrDefault<Int32>("Id", 0); }
            set { 
                SetValue("Id", value);
                // Unlike the other setters there is no equality check, so assigning the same Id
                // still drops the cached File and forces a reload on the next read.
                values.Remove("File");
            }
        }
        /// <summary>
        /// Gets navigation property "File".
        /// </summary>
        public Nordenex.IO.BXFile File
        {
            // The joined file is held under the "File" key that the Id setter removes, and is
            // looked up by the current Id.
            get { return GetJoinedEntity<Nordenex.IO.BXFile, Nordenex.IO.BXFileCollection, Nordenex.IO.BXFile.Scheme>("File", "File", "Id"); }
        }

        /// <summary>
        /// Gets "Name".
        /// </summary>
        public string FileName
        {
            // Read-only here: the value comes only from loaded data, and an absent value reads as
            // an empty string.
            get { return GetValueOrDefault<string>("FileName", String.Empty); }
        }

        /// <summary>
        /// Gets "Folder".
        /// </summary>
        public string Folder
        {
            get { return GetValueOrDefault<string>("Folder", String.Empty); }
        }
        /// <summary>
        /// Gets "FileSize".
        /// </summary>
        public Int32 FileSize
        {
            // An absent size reads as 0.
            get { return GetValueOrDefault<Int32>("FileSize", 0); }
        }

        /// <summary>
        /// Gets or sets "UserId".
        /// </summary>
        public Int32 UserId
        {
            get { return GetValueOrDefault<Int32>("UserId", 0); }
            set {
                // Returning early on an equal value keeps the cached User instead of discarding
                // it.
                if (UserId == value)
                    return;
                SetValue("UserId", value);
                values.Remove("User");
            }
        }
        /// <summary>
        /// Gets navigation property "User".
        /// </summary>
        public BXBlogUser User
        {
            get { return GetJoinedEntity<BXBlogUser, BXBlogUserCollection, BXBlogUser.Scheme>("User", "User", "UserId"); }
        }
        /// <summary>
        /// Gets or sets "BlogId".
        /// </summary>
        public Int32 BlogId
        {
            get { return GetValueOrDefault<Int32>("BlogId", 0); }
            set
            {
                // An equal value returns early, so the cached Blog, PostId and Post all survive.
                if (BlogId == value)
                    return;
                SetValue("BlogId", value);
                // Remove reference properties that depend on this field
                values.Remove("Blog");
                // Remove reference properties that depend on this field
                values.Remove("PostId");
                // Changing BlogId clears PostId as well as Post, so a link with PostId 9 moved
                // from blog 2 to blog 3 reads PostId 0 until it is set again.
                values.Remove("Post");
            }
        }
        /// <summary>
        /// Gets navigation property "Blog".
        /// </summary>
        public BXBlog Blog
        {
            get { return GetJoinedEntity<BXBlog, BXBlogCollection, BXBlog.Scheme>("Blog", "Blog", "BlogId"); }
        }
        /// <summary>
        /// Gets or sets "PostId".
        /// </summary>
        public Int32 PostId
        {
            get { return GetValueOrDefault<Int32>("PostId", 0); }
            set
            {
                // An equal value returns early and the cached Post is kept.
                if (PostId == value)
                    return;
                SetValue("PostId", value);
                // Remove reference properties that depend on this field
                values.Remove("Post");
            }
        }
        /// <summary>
        /// Gets navigation property "Post".
        /// </summary>
        public BXBlogPost Post
        {
            // The joined post is held under the "Post" key that both the PostId and BlogId setters
            // remove.
            get { return GetJoinedEntity<BXBlogPost, BXBlogPostCollection, BXBlogPost.Scheme>("Post", "Post", "PostId"); }
        }

        #endregion
    }
    /// <summary>
    /// Class BXBlogPost2FileCollection.
    /// </summary>
    public class BXBlogPost2FileCollection : BXEntityCollection<BXBlogPost2File, BXBlogPost2FileCollection, BXBlogPost2File.Scheme>
    {
    }
}
