/*
 * Maps a blog comment to b_BlogComment. After a comment is created, BXBlogPost.SynchronizePost
 * runs on the saving connection and transaction. After a delete, it runs with neither. All
 * comments share one custom field key, and cache tags come from BXTagCachingHelper. The static
 * Delete removes the comments of a post or of a whole blog in one SQL statement, either in the
 * caller's transaction or in one it opens itself.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex.Blog
{
	/// <summary>
	/// Blog comment stored in b_BlogComment; belongs to a post of a blog.
	/// </summary>
	public class BXBlogComment : BXEntity<BXBlogComment, BXBlogCommentCollection, BXBlogComment.Scheme>
	{
		#region Constructors
		public BXBlogComment()
			: base()
		{ }
		#endregion


		#region Base Abstract Propertis Implementations
		public override string ModuleId
		{
			get { return BXBlogModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "BlogComment"; }
		}
		#endregion


		#region Custom Fields
		protected override string CustomFieldsKey
		{
			get { return BXBlogModuleConfiguration.CommentCustomFieldEntityId; }
		}

		protected override string GetCustomFieldsKeyInternal(string id)
		{
			// Same key for every comment, as for posts.
			return BXBlogModuleConfiguration.CommentCustomFieldEntityId;
		}
		#endregion


		#region Tag caching
		protected override void PrepareForTagCaching(BXTagCachingScope scope, BXFilter filter)
		{
			BXTagCachingHelper.PrepareForTagCaching(scope, filter);
		}

		/// <summary>
		/// A null scope is skipped, so callers without caching may pass null.
		/// </summary>
		public override void PrepareForTagCaching(BXTagCachingScope scope)
		{
			if (scope != null)
				scope.AddTags(BXTagCachingHelper.CreateTagsForOperation(BaseOperation.Read, this));
		}

		protected override IEnumerable<string> CreateTagsForOperation(BaseOperation operation)
		{
			return BXTagCachingHelper.CreateTagsForOperation(operation, this);
		}
		#endregion


		#region Synchronization
		// The post's and the blog's comment counters follow the comments.
		protected override void CreateAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			// PostId has no property, so it is read by name, with 0 when unset; passing con and
			// tran puts the call in the insert's transaction.
			BXBlogPost.SynchronizePost(this.GetValueOrDefault<int>("PostId", 0), this.BlogId, con, tran);
		}

		protected override void DeleteAfterSuccess()
		{
			// Runs only after the delete has succeeded; with no connection or transaction passed,
			// it is outside the deleting transaction.
			BXBlogPost.SynchronizePost(this.GetValueOrDefault<int>("PostId", 0), this.BlogId, null, null);
		}

		/// <summary>
		/// Deletes the comments of a post (postId &gt; 0) or, else, of a whole blog.
		/// </summary>
		internal static void Delete(int postId, int blogId, BXSqlConnection con, BXSqlTransaction tran)
		{
			// A positive postId wins. For example, postId 5 with blogId 2 deletes only post 5's
			// comments, while postId 0 with blogId 2 deletes all of blog 2's comments.
			if (postId <= 0 && blogId <= 0)
				throw new ArgumentException("At least one of blogId and postId must be greater than 0!");

			bool createConnection = false;
			try
			{
				// Without a caller's connection, the method opens one and its own transaction,
				// which it alone commits, rolls back and closes. With a caller's connection, tran
				// may be null, and the command then runs outside any transaction.
				if (con == null)
				{
					createConnection = true;
					con = new BXSqlConnection();
					con.Open();
					tran = con.BeginTransaction();
				}

				using (var cmd = new BXSqlCommand())
				{
					cmd.Connection = con;
					if (tran != null)
						cmd.Transaction = tran;

					cmd.CommandType = CommandType.Text;
					if (postId > 0)
					{
						// Table and column names come from the scheme; the id is passed as an SQL
						// parameter.
						cmd.CommandText = string.Format("DELETE FROM [{0}] WHERE [{1}] = @PostId;",
							Fields.FieldsTable, Fields.PostId.Name);
						cmd.AddParameter("@PostId", SqlDbType.Int, postId);
					}
					else
					{
						cmd.CommandText = string.Format("DELETE FROM [{0}] WHERE [{1}] = @BlogId;",
							Fields.FieldsTable, Fields.BlogId.Name);
						cmd.AddParameter("@BlogId", SqlDbType.Int, blogId);
					}
					cmd.ExecuteNonQuery();
				}

				if (createConnection)
					tran.Commit();
			}
			catch
			{
				// Rolls back only a transaction this method began, and rethrows in every case.
				if (createConnection && tran != null)
					tran.Rollback();

				throw;
			}
			finally
			{
				// Closes only a connection this method opened, and only while it is still open.
				if (createConnection && con != null && con.State == ConnectionState.Open)
					con.Close();
			}
		}
		#endregion


		#region Entity Fields
		public int BlogId
		{
			get { return this.GetValueOrDefault<int>("BlogId", 0); }
			set { this.SetValue("BlogId", value); }
		}

		public int AuthorId
		{
			get { return this.GetValueOrDefault<int>("AuthorId", 0); }
			set { this.SetValue("AuthorId", value); }
		}

		public string AuthorIP
		{
			get { return this.GetValueOrDefault<string>("AuthorIP", string.Empty); }
			set { this.SetValue("AuthorIP", value); }
		}

		public string Content
		{
			// Read without a default, unlike the other fields.
			get { return GetValue<string>("Content"); }
			set { this.SetValue("Content", value); }
		}
		#endregion


		#region Scheme
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_BlogComment", "BlogComment");
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));

				AddField("BlogId", new BXTableField("BlogId", SqlDbType.Int, false));
				AddField("PostId", new BXTableField("PostId", SqlDbType.Int, false));
				AddField("AuthorId", new BXTableField("AuthorId", SqlDbType.Int, false));
				AddField("AuthorIP", new BXTableField("AuthorIP", SqlDbType.NVarChar, 64, true));
				// The property Content is stored in the column named Contents.
				AddField("Content", new BXTableField("Contents", SqlDbType.NVarChar, true));
			}

			#region Fields
			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase BlogId { get { return GetField("BlogId"); } }
			public BXSchemeFieldBase PostId { get { return GetField("PostId"); } }
			public BXSchemeFieldBase AuthorId { get { return GetField("AuthorId"); } }
			#endregion
		}
		#endregion
	}
}
