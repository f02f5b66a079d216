/*
 * BXBlogPost is an ORM entity for blog posts. Its nested Scheme maps properties to the b_BlogPost
 * columns and to joined blog, author, syndication and file-link records, and each property reads
 * and writes the base class's `values` store. VerifyEntry fills the author fields from the user
 * record, checks text lengths and dates, makes sure a blog-user record exists, then stamps file
 * links and DateUpdated. The Update, Delete and post-create overrides do follow-up work on the
 * caller's connection and transaction: they delete file links, resynchronize the blog, and add or
 * remove the post's search entry through BXCommand messages. Static helpers delete a whole blog's
 * posts, run the post-synchronize stored procedure and index content, and IndexingCache lets a
 * batch of IndexContent calls reuse blog lookups and content processors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Xml;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.IO;
using Nordenex.UI;
using Nordenex.Modules;
using Nordenex.Services.Js;
using Nordenex.Configuration;

namespace Nordenex.Blog
{
	public class BXBlogPost : BXEntity<BXBlogPost, BXBlogPostCollection, BXBlogPost.Scheme>
	{
		/// <summary>
		/// Set to false only by the DateUpdated setter when it receives DateTime.MinValue, and
		/// nothing sets it back. While it stays true, VerifyEntry stamps DateUpdated with the
		/// current time on every save of an existing post.
		/// </summary>
		private bool autoUpdate = true;

		#region Constructors
		/// <summary>
		/// A new post starts with comments enabled. All three dates are copied from one
		/// DateTime.Now reading, so they are exactly equal rather than a few ticks apart.
		/// </summary>
		public BXBlogPost()
			: base()
		{
			Flags = BXBlogPostFlags.EnableComments;
			DateCreated = DateTime.Now;
			DatePublished = DateCreated;
			DateUpdated = DateCreated;
		}

		/// <summary>
		/// Unlike the parameterless constructor, this one sets neither Flags nor any of the dates.
		/// </summary>
		public BXBlogPost(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{ }
		#endregion


		#region Base Abstract Propertis Implementations
		public override string ModuleId
		{
			get { return BXBlogModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "BlogPost"; }
		}
		#endregion


		#region Validation
		/// <summary>
		/// Null or empty text counts as length 0, and text passes when its length is at most
		/// field.Length. For example, Title is declared with length 512, so a 513-character title
		/// fails and 512 is formatted into the error message. The status is created only on the
		/// first failure. VerifyEntry ignores the bool result and relies on the status instead.
		/// </summary>
		private bool ValidateTextFieldLength(BXTableField field, string text, ref BXModifyStatus status, string errorMessageId)
		{
			if (field == null)
				throw new ArgumentNullException("field");

			if ((string.IsNullOrEmpty(text) ? 0 : text.Length) <= field.Length)
				return true;

			if (status == null)
				status = new BXModifyStatus();

			status.AddException(BXModifyStatusResult.ErrorInVerification,
				new Exception(string.Format(BXBlogModule.GetMessageRaw(errorMessageId), field.Length.ToString())));

			return false;
		}

		/// <summary>
		/// Verification runs in a fixed order: refresh the author fields, run base verification,
		/// check lengths, dates, the owner and the blog user, and then, only if nothing failed,
		/// change the file links and DateUpdated.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			int userId = AuthorId;
			// An author id of zero or less skips the lookup, which leaves authorInfo null and
			// triggers the owner error further down.
			var authorInfo = userId > 0 ? BXUser.GetById(userId, BXTextEncoder.EmptyTextEncoder) : null;
			if (authorInfo != null)
			{
				// The author name and email are overwritten from the user record before base
				// verification runs, so the not-null AuthorName column is filled from the account
				// rather than from caller input.
				SetValue("AuthorName", authorInfo.GetDisplayName());
				SetValue("AuthorEmail", authorInfo.Email);
			}

			// The base may return null when it finds nothing to report, which is why each later
			// error uses the `status ?? (status = new ...)` pattern.
			var status = base.VerifyEntry();

			var fields = Fields;

			// Length limits.
			this.ValidateTextFieldLength((BXTableField)fields.Title, this.Title, ref status,
				"Post.VerificationError.TitleFildLengthLimit");

			this.ValidateTextFieldLength((BXTableField)fields.XmlId, this.XmlId, ref status,
				"Post.VerificationError.XmlIdFildLengthLimit");

			this.ValidateTextFieldLength((BXTableField)fields.Tags, this.Tags, ref status,
				"Post.VerificationError.TagsFildLengthLimit");

			// Not null datetime checks.
			var minDate = new DateTime(1753, 1, 1);
			// The date columns are SQL Server datetime, whose lowest accepted value is 1753-01-01.
			// Checking here turns a database failure into a verification message.
			if (DateCreated < minDate)
				(status ?? (status = new BXModifyStatus())).AddException(BXModifyStatusResult.ErrorInVerification,
					new Exception(string.Format(BXBlogModule.GetMessageRaw("Post.VerificationError.DateLessThanMinimalAllowed"),
						BXBlogModule.GetMessageRaw("Post.Field.DateCreated"))));

			if (DatePublished < minDate)
				(status ?? (status = new BXModifyStatus())).AddException(BXModifyStatusResult.ErrorInVerification,
					new Exception(string.Format(BXBlogModule.GetMessageRaw("Post.VerificationError.DateLessThanMinimalAllowed"),
						BXBlogModule.GetMessageRaw("Post.Field.DatePublished"))));

			if (DateUpdated < minDate)
				(status ?? (status = new BXModifyStatus())).AddException(BXModifyStatusResult.ErrorInVerification,
					new Exception(string.Format(BXBlogModule.GetMessageRaw("Post.VerificationError.DateLessThanMinimalAllowed"),
						BXBlogModule.GetMessageRaw("Post.Field.DateUpdated"))));

			// Post owner must be known.
			if (authorInfo == null)
				(status ?? (status = new BXModifyStatus())).AddException(BXModifyStatusResult.ErrorInVerification,
					new Exception(BXBlogModule.GetMessage("Post.VerificationError.OwnerIsNoAssigned")));

			// Create blog user record if not exists.
			try
			{
				// This runs even when the author was not found. Any exception is folded into the
				// status as a verification error instead of propagating.
				BXBlogUser.EnsureCreated(userId);
			}
			catch (Exception e)
			{
				(status ?? (status = new BXModifyStatus())).AddException(BXModifyStatusResult.ErrorInVerification,
					new Exception(BXBlogModule.GetMessage("VerificationError.BlogUserPresenceCheck"), e));
			}

			// Returning here leaves the file links and DateUpdated untouched whenever verification
			// failed.
			if (status != null && status.Result != BXModifyStatusResult.Success)
				return status;

			// Fill foreign keys
			var fileLinks = GetFileLinks(false);
			// GetFileLinks(false) returns null when the links were neither cached nor available
			// from a join, so verification does not load links from the database just to stamp
			// user ids.
			if (fileLinks != null)
				foreach (var fileLink in fileLinks)
					fileLink.UserId = userId;

			// Fill UpdatedDate
			if (!IsNew && autoUpdate)
				DateUpdated = DateTime.Now;

			// A null status here means verification succeeded with nothing to report.
			return status;
		}
		#endregion


		#region DatabaseSynchronization
		/// <summary>
		/// Runs after the post row is inserted, on the same connection and transaction. The post is
		/// indexed only when it is published. IndexContent reports failures in its return value,
		/// which is ignored here, so an indexing error does not abort the insert.
		/// </summary>
		protected override void CreateAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			//synchronize blog user
			BXBlogUser.Synchronize(AuthorId, BlogId, con, tran);

			//sunchronize blog
			BXBlog.SynchronizeBlog(BlogId, con, tran);

			//indexing
			if (this.IsPublished)
				IndexContent(this, null, tran);
		}
		#endregion


		#region Database Connection
		/// <summary>
		/// The stored link ids are collected before base.Update and deleted after it. For example,
		/// if the database holds links 5 and 7 and FileLinks contains only 7, link 5 is deleted. If
		/// FileLinks is empty, every stored link is deleted. The file records themselves are not
		/// deleted.
		/// </summary>
		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{
			var filter = new BXFilter(new BXFilterItem(BXBlogPost2File.Fields.PostId, BXSqlFilterOperators.Equal, this.Id));
			var linkedItems = BXBlogPost2File.GetList(filter, null,
					new BXSelect(BXBlogPost2File.Fields.Id));
			var fileLinks = this.FileLinks;
			// links only would be deleted, files - no!!! They will be linked to other posts.
			var objIdsForDelete = new List<int>();
			foreach (var link in linkedItems)
			{
				// Links are matched by the link entity's Id.
				if (fileLinks.Count <= 0 || fileLinks.FindIndex(obj => link.Id == obj.Id) < 0)
					objIdsForDelete.Add(link.Id);
			}

			base.Update(conn, trans);

			if (objIdsForDelete.Count > 0)
				BXBlogPost2File.DeletePostFiles(objIdsForDelete.ToArray(), conn, trans);

			// synchronize blog
			BXBlog.SynchronizeBlog(this.BlogId, conn, trans);

			// reindex
			if (this.IsPublished)
				IndexContent(this, null, trans);
			else
				BXBlogPost.DeleteContent(this, trans);
		}

		/// <summary>
		/// Dependent rows (syndication, file links, comments) and the search entry are removed
		/// before the post row. The blog is resynchronized last so that it sees the post already
		/// gone.
		/// </summary>
		public override void Delete(BXSqlConnection con, BXSqlTransaction tran)
		{
			// delete syndication
			BXBlogPostSyndication.Delete(this.BlogId, this.Id, con, tran);

			// delete file links
			BXBlogPost2File.DeletePostFiles(this.Id, 0, con, tran);

			// delete comments for the post
			BXBlogComment.Delete(this.Id, 0, con, tran);

			// delete index
			DeleteContent(this, tran);

			// delete post and synchronization
			base.Delete(con, tran);
			BXBlog.SynchronizeBlog(this.BlogId, con, tran);
		}
		#endregion


		#region Custom Fields
		protected override string CustomFieldsKey
		{
			get { return BXBlogModuleConfiguration.PostCustomFieldEntityId; }
		}

		/// <summary>
		/// Every post uses the same custom-field key, so the id is ignored.
		/// </summary>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			// The EntityId field (which is used as key for associated custom fields), will be same for
			// any Blog Post entity instance, so we don't need to create extended kery for each instance.
			return BXBlogModuleConfiguration.PostCustomFieldEntityId;
		}
		#endregion


		#region Tag caching
		protected override void PrepareForTagCaching(BXTagCachingScope scope, BXFilter filter)
		{
			// Delegates to the shared helper so that list queries and single entities are tagged
			// the same way.
			BXTagCachingHelper.PrepareForTagCaching(scope, filter);
		}

		public override void PrepareForTagCaching(BXTagCachingScope scope)
		{
			if (scope != null)
				scope.AddTags(BXTagCachingHelper.CreateTagsForOperation(BaseOperation.Read, this));
		}

		protected override IEnumerable<string> CreateTagsForOperation(BaseOperation operation)
		{
			return BXTagCachingHelper.CreateTagsForOperation(operation, this);
		}

		public static string CreateSpecialTag(BXCacheSpecialTagType tagType)
		{
			// The special tag is built for the BXBlogPost type as a whole, not for any one
			// instance.
			return BXTagCachingHelper.CreateSpecialTag(tagType, typeof(BXBlogPost));
		}
		#endregion


		#region Synchronization

		/// <summary>
		/// Delete all post from blog with independent entities[comments, files and indexes]
		/// </summary>
		/// <param name="blogId"></param>
		/// <param name="con"></param>
		/// <param name="tran"></param>
		internal static void Delete(int blogId, BXSqlConnection con, BXSqlTransaction tran)
		{
			// Zero or less is rejected because this method must target exactly one existing blog.
			if (blogId <= 0)
				throw new ArgumentOutOfRangeException("blogId", "Must be greater than zero!");

			// When the caller passes no connection, this method opens its own connection and
			// transaction, then commits or rolls back and closes them itself. A transaction
			// supplied by the caller is never committed or rolled back here.
			bool createConnection = false;
			try
			{
				if (con == null)
				{
					createConnection = true;
					con = new BXSqlConnection();
					con.Open();
					tran = con.BeginTransaction();
				}

				BXBlogPostSyndication.Delete(blogId, 0, con, tran);
				BXBlogPost2File.Delete(0, 0, blogId, con, tran);
				BXBlogComment.Delete(0, blogId, con, tran);
				var cmd = con.CreateCommand();
				if (tran != null)
					cmd.Transaction = tran;

				cmd.CommandType = CommandType.Text;
				// blogId is an int that has already been checked to be greater than zero, so it
				// formats as plain digits. The table and column names come from the Scheme.
				cmd.CommandText = string.Format("DELETE FROM [{0}] WHERE [{1}] = {2};",
					Fields.FieldsTable, Fields.BlogId.Name, blogId.ToString());
				cmd.ExecuteNonQuery();
				// Resynchronization runs after the rows are deleted, so the blog reflects the
				// emptied post set.
				BXBlog.SynchronizeBlog(blogId, con, tran);

				// delete index
				new BXCommand("Nordenex.Search.DeleteContent")
					.AddP("moduleId", "blog")
					.AddP("itemGroup", blogId)
					.AddP("sqlTransaction", tran)
					.Send();

				// Only a transaction this method created is committed.
				if (createConnection)
					tran.Commit();
			}
			catch
			{
				// Rollback happens only for this method's own transaction, and the exception is
				// always rethrown to the caller.
				if (createConnection && tran != null)
					tran.Rollback();

				// It's always error.
				throw;
			}
			finally
			{
				// Only a connection this method opened is closed.
				if (createConnection && con != null && con.State == ConnectionState.Open)
					con.Close();
			}
		}

		/// <summary>
		/// Calls the BlogPost_SynchronizePost stored procedure for one post. Unlike the static
		/// Delete, it never starts a transaction of its own.
		/// </summary>
		internal static void SynchronizePost(int postId, int? blogId, BXSqlConnection con, BXSqlTransaction tran)
		{
			if (postId <= 0)
				throw new ArgumentOutOfRangeException("postId");

			bool createConnection = false;
			try
			{
				// create connection and run transaction if not provided
				if (con == null)
				{
					createConnection = true;
					con = new BXSqlConnection();
					con.Open();
					// Any transaction the caller passed without a connection is discarded, because
					// it cannot belong to the new connection.
					tran = null;
				}

				var cmd = new BXSqlCommand();
				cmd.Connection = con;
				if (tran != null)
					cmd.Transaction = tran;

				cmd.CommandText = "BlogPost_SynchronizePost";
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.AddParameter("@PostId", SqlDbType.Int, postId);

				// @BlogId is passed only when a value is given.
				if (blogId.HasValue)
					cmd.AddParameter("@BlogId", SqlDbType.Int, blogId.Value);

				cmd.ExecuteNonQuery();
			}
			finally
			{
				if (createConnection &&con != null && con.State == ConnectionState.Open)
					con.Close();
			}
		}

		/// <summary>
		/// Register post index in search.
		/// </summary>
		/// <returns>Indexing result.</returns>
		internal static BXCommandResult IndexContent(
			BXBlogPost p,
			IndexingCache cache,
			BXSqlTransaction tran,
			int? updateSessionId = null)
		{
			// Never throws for failures inside the try block. It returns Stop when the post is
			// unpublished or the blog is missing, inactive or set to index nothing, Error with the
			// exception on failure, and Success otherwise.
			BXCommandResult result = new BXCommandResult(BXCommandResultType.Success);

			try
			{
				if (!p.IsPublished)
				{
					result.CommandResult = BXCommandResultType.Stop;
					return result;
				}

				BXBlog blog;

				// A cached null counts as a hit, so a blog that was not found is not queried again
				// during the batch. It then produces Stop below.
				if (cache != null && cache.Blogs != null && cache.Blogs.TryGetValue(p.BlogId, out blog))
				{
				}
				else
				{
					// The paging options fetch at most one row. The query runs inside the caller's
					// transaction so that uncommitted blog changes are visible.
					var getBlogParams = new BXQueryParams(new BXPagingOptions(0, 1));
					getBlogParams.Transaction = tran;

					var filter = new BXFilter(new BXFilterItem(BXBlog.Fields.Id, BXSqlFilterOperators.Equal, p.BlogId));
					// Only the fields used below are selected: Active, IndexContent, Slug and the
					// site ids of the blog's categories.
					var blogs = BXBlog.GetList(filter, null,
						new BXSelect(BXBlog.Fields.Active, BXBlog.Fields.IndexContent,
							BXBlog.Fields.Slug, BXBlog.Fields.Categories.Category.Sites.SiteId),
						getBlogParams);
					blog = blogs.Count == 0 ? null : blogs[0];

					if (cache != null)
						(cache.Blogs ?? (cache.Blogs = new Dictionary<int, BXBlog>()))[p.BlogId] = blog;
				}

				if (blog == null || !blog.Active || blog.IndexContent == BXBlogIndexContentMode.Nothing)
				{
					result.CommandResult = BXCommandResultType.Stop;
					return result;
				}

				var indexCmd = new BXCommand("Nordenex.Search.IndexContent");

				if (tran != null)
					indexCmd.Parameters.Add("sqlTransaction", tran);

				// Process content
				if (blog.IndexContent == BXBlogIndexContentMode.All)
				{
					// The Title getter returns encoded text, so it is decoded back to raw text for
					// the index.
					indexCmd.Parameters.Add("title", p.TextEncoder.Decode(p.Title) ?? string.Empty);

					// Content processing
					IBXBlogPostProcessor contentProcessor;
					// Only FilteredHtml uses the HTML processor. Every other content type goes
					// through the BBCode chain. A processor stored in the cache is reused across
					// the batch.
					if (p.ContentType == BXBlogPostContentType.FilteredHtml)
					{
						BXBlogPostHtmlProcessor processor;
						if (cache != null && cache.HtmlProcessor != null)
						{
							processor = cache.HtmlProcessor;
						}
						else
						{
							processor = new BXBlogPostHtmlProcessor();

							if (cache != null)
								cache.HtmlProcessor = processor;
						}

						contentProcessor = processor;
					}
					else
					{
						BXBlogPostChain processor;
						if (cache != null && cache.BBCodeProcessor != null)
						{
							processor = cache.BBCodeProcessor;
						}
						else
						{
							processor = new BXBlogPostChain();

							if (cache != null)
								cache.BBCodeProcessor = processor;
						}

						contentProcessor = processor;
					}

					indexCmd.Parameters.Add("body", contentProcessor.ConvertToText(p.Content));
				}

				// A DateUpdated of DateTime.MinValue is treated as unset, and the current time is
				// used instead.
				var updated = p.DateUpdated;
				if (updated == DateTime.MinValue)
					updated = DateTime.Now;

				indexCmd.Parameters.Add("contentDate", updated);
				indexCmd.Parameters.Add("moduleId", "blog");
				indexCmd.Parameters.Add("itemGroup", p.BlogId);
				// The item id must match the one DeleteContent builds. For example, post 42
				// becomes "p42" in both places.
				indexCmd.Parameters.Add("itemId", "p" + p.Id);
				indexCmd.Parameters.Add("param1", blog.Slug);

				// Site ids are deduplicated across categories. For example, two categories both
				// linked to site "s1" add "s1" only once.
				var sites = new List<string>();
				foreach (var category in blog.Categories)
					foreach (var site in category.SiteLinks)
					{
						var siteId = site.TextEncoder.Decode(site.SiteId);
						if (!sites.Contains(siteId))
							sites.Add(siteId);
					}

				indexCmd.Parameters.Add("sites", sites);
				indexCmd.Parameters.Add("dateFrom", p.DatePublished);

				// Tags are decoded, then split on commas with empty entries dropped. For example,
				// "a,,b" gives ["a","b"], while "a, b" keeps the leading space in " b".
				// Whitespace-only text gives an empty array.
				var tags = p.TextEncoder.Decode(p.Tags);
				indexCmd.Parameters.Add("tags",
					BXStringUtility.IsNullOrTrimEmpty(tags) ? new string[0] : tags.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

				// The index entry is tied to the blog's public-view operation, with an empty
				// external id.
				var operationPermission = new BXParamsBag<object>();
				operationPermission.Add("operationName", BXBlog.Operations.BlogPublicView);
				operationPermission.Add("moduleId", "blog");
				operationPermission.Add("externalId", "");

				indexCmd.Parameters.Add("operationPermission", operationPermission);

				// The update session id and the stem cache are passed only when the caller
				// provides them.
				if (updateSessionId.HasValue)
					indexCmd.Parameters.Add("updateSessionId", updateSessionId.Value);

				if (cache != null && cache.StemCache != null)
					indexCmd.Parameters.Add("stemCache", cache.StemCache);

				indexCmd.Send();
			}
			catch (Exception e)
			{
				result.CommandResult = BXCommandResultType.Error;
				result.Exception = e;
				result.Result = e.Message;
			}

			return result;
		}

		/// <summary>
		/// Unregister post index from search.
		/// </summary>
		internal static void DeleteContent(BXBlogPost p, BXSqlTransaction tran)
		{
			// Removes one post's search entry, using the same moduleId, itemGroup and itemId keys
			// that IndexContent registers.
			var cmd = new BXCommand("Nordenex.Search.DeleteContent");

			if (tran != null)
				cmd.AddP("sqlTransaction", tran);

			cmd
				.AddP("moduleId", "blog")
				.AddP("itemGroup", p.BlogId)
				.AddP("itemId", "p" + p.Id)
				.Send();
		}

		/// <summary>
		/// Leaves out itemId, so the delete targets the blog's whole item group rather than a
		/// single post.
		/// </summary>
		internal static void DeleteBlogContent(int blogId, BXSqlTransaction tran)
		{
			var cmd = new BXCommand("Nordenex.Search.DeleteContent");

			if (tran != null)
				cmd.AddP("sqlTransaction", tran);

			cmd
				.AddP("moduleId", "blog")
				.AddP("itemGroup", blogId)
				.Send();
		}

		private static string PrepareFileNamesXml(BXBlogPostFileInfo[] fileInfos)
		{
			if (fileInfos == null || fileInfos.Length == 0)
				return string.Empty;

			var xml = new System.Text.StringBuilder();
			using (var writerStream = new System.IO.StringWriter(xml))
			{
				var xwSettings = new System.Xml.XmlWriterSettings();
				xwSettings.ConformanceLevel = ConformanceLevel.Fragment;
				xwSettings.Indent = false;
				using (var xw = XmlWriter.Create(writerStream, xwSettings))
				{
					for (int i = 0; i < fileInfos.Length; i++)
					{
						xw.WriteStartElement("file");
						xw.WriteAttributeString("folder", fileInfos[i].Folder);
						xw.WriteAttributeString("name", fileInfos[i].FileName);
						xw.WriteEndElement();
					}
				}
			}

			return xml.ToString();
		}
		#endregion


		#region Entity Fields
		public int Id
		{
			get { return this.GetValueOrDefault<int>("Id", 0); }
			set { this.SetValue("Id", value); }
		}

		/// <summary>
		/// Removing the cached "Blog" value makes the joined Blog reload for the new id instead of
		/// returning the old blog.
		/// </summary>
		public int BlogId
		{
			get { return this.GetValueOrDefault<int>("BlogId", 0); }
			set
			{
				this.SetValue("BlogId", value);
				values.Remove("Blog");
			}
		}

		public BXBlog Blog
		{
			get { return GetJoinedEntity<BXBlog, BXBlogCollection, BXBlog.Scheme>("Blog", "Blog", "BlogId"); }
		}

		/// <summary>
		/// As with BlogId, the setter drops the cached "Author" entity so that it reloads for the
		/// new id.
		/// </summary>
		public int AuthorId
		{
			get { return this.GetValueOrDefault<int>("AuthorId", 0); }
			set
			{
				this.SetValue("AuthorId", value);
				values.Remove("Author");
			}
		}

		public BXBlogUser Author
		{
			get { return GetJoinedEntity<BXBlogUser, BXBlogUserCollection, BXBlogUser.Scheme>("Author", "Author", "AuthorId"); }
		}

		/// <summary>
		/// The getter passes the value through the text encoder, while AuthorEmail and AuthorIP
		/// below are returned as stored.
		/// </summary>
		public string AuthorName
		{
			get { return this.TextEncoder.Encode(GetValueOrDefault<string>("AuthorName", string.Empty)); }
			set { this.SetValue("AuthorName", value); }
		}

		public string AuthorEmail
		{
			get { return this.GetValueOrDefault<string>("AuthorEmail", string.Empty); }
			set { this.SetValue("AuthorEmail", value); }
		}

		public string AuthorIP
		{
			get { return this.GetValueOrDefault<string>("AuthorIP", string.Empty); }
			set { this.SetValue("AuthorIP", value); }
		}

		/// <summary>
		/// The getter returns encoded text. Code that needs the raw title decodes it again, as
		/// IndexContent does.
		/// </summary>
		public string Title
		{
			get { return this.TextEncoder.Encode(GetValue<string>("Title")); }
			set { this.SetValue("Title", value); }
		}

		/// <summary>
		/// Content is returned exactly as stored, without encoding.
		/// </summary>
		public string Content
		{
			get { return GetValue<string>("Content"); }
			set { this.SetValue("Content", value); }
		}

		public bool IsPublished
		{
			get { return GetValueOrDefault<bool>("IsPublished", false); }
			set { this.SetValue("IsPublished", value); }
		}

		public DateTime DateCreated
		{
			get { return GetValue<DateTime>("DateCreated"); }
			set { this.SetValue("DateCreated", value); }
		}

		/// <summary>
		/// Assigning DateTime.MinValue stores nothing. It only turns off automatic stamping, so the
		/// stored value is kept on save.
		/// </summary>
		public DateTime DateUpdated
		{
			get { return GetValue<DateTime>("DateUpdated"); }
			set
			{
				if (value == DateTime.MinValue)
				{
					autoUpdate = false;
				}
				else
				{
					this.SetValue("DateUpdated", value);
				}
			}
		}

		/// <summary>
		/// DateTime.MinValue is stored as null.
		/// </summary>
		public DateTime DatePublished
		{
			get { return GetValue<DateTime>("DatePublished"); }
			set { this.SetValue("DatePublished", value == DateTime.MinValue ? null : (object)value); }
		}

		public BXFileCollection Files
		{
			get { return GetJoinedEntityCollection<BXFile, BXFileCollection, BXFile.Scheme, BXBlogPost2File, BXBlogPost2FileCollection, BXBlogPost2File.Scheme>("_BX_ORM_JOIN_FILES", "Files/File", "Id"); }
		}

		public BXBlogPost2FileCollection FileLinks
		{
			get { return GetFileLinks(true); }
		}

		/// <summary>
		/// Looks in three places in turn: a collection already cached under "Files", the result of
		/// a join state adapter, and then, only when internalizeIfNeed is true, a linked-value
		/// load. Whatever it finds is cached under "Files". With false and no join data it returns
		/// null.
		/// </summary>
		private BXBlogPost2FileCollection GetFileLinks(bool internalizeIfNeed)
		{
			const string key = "Files";

			object value;
			BXBlogPost2FileCollection result = null;
			if (values.TryGetValue(key, out value))
				result = (BXBlogPost2FileCollection)value;

			if (result != null)
				return result;

			var adapter = Fields.CreateJoinStateAdapter("Files");
			adapter.Parent = this;

			if (adapter.Execute())
			{
				result = new BXBlogPost2FileCollection();
				result.AddRange(adapter.GetResult<BXBlogPost2File>());
				values[key] = result;
				return result;
			}

			if (internalizeIfNeed)
			{
				result = GetLinkedValue<BXBlogPost2FileCollection>(key);
				values[key] = result;
				return result;
			}

			return null;
		}

		/// <summary>
		/// Returns the Id of each link entry in FileLinks order, or an empty array when there are
		/// none.
		/// </summary>
		public int[] GetFileIds()
		{
			var fileLinks = FileLinks;
			if (fileLinks == null || fileLinks.Count == 0)
				return new int[0];

			var ids = new int[fileLinks.Count];
			for (int i = 0; i < fileLinks.Count; i++)
				ids[i] = fileLinks[i].Id;

			return ids;
		}

		/// <summary>
		/// Returns early only when there are no links and no ids. Otherwise the existing links are
		/// cleared and replaced. BlogId and Id are captured as they are at call time.
		/// </summary>
		public void SetFileIds(int[] fileIds)
		{
			var fileLinks = FileLinks;
			if (fileLinks == null || fileLinks.Count == 0)
				if (fileIds == null || fileIds.Length == 0)
					return;

			if (fileLinks == null)
			{
				fileLinks = new BXBlogPost2FileCollection();
				values["Files"] = fileLinks;
			}
			else
			{
				fileLinks.Clear();
			}

			if (fileIds != null && fileIds.Length > 0)
			{
				var blogId = this.BlogId;
				var postId = this.Id;

				foreach (int file in fileIds)
					fileLinks.Add(new BXBlogPost2File(file, blogId, postId));
			}

			// Marking the entity dirty makes Update run, and removing the joined-files cache
			// forces Files to be re-read.
			IsDirty = true;
			values.Remove("_BX_ORM_JOIN_FILES");
		}

		public BXBlogPostSyndication Syndication
		{
			get { return GetJoinedEntity<BXBlogPostSyndication, BXBlogPostSyndicationCollection, BXBlogPostSyndication.Scheme>("Syndication", "Syndication", "Id"); }
		}

		/// <summary>
		/// Read-only on the entity, with no setter.
		/// </summary>
		public int CommentCount
		{
			get { return this.GetValueOrDefault<int>("CommentCount", 0); }
		}

		public int ViewCount
		{
			get { return this.GetValueOrDefault<int>("ViewCount", 0); }
			set { this.SetValue("ViewCount", value); }
		}

		public string XmlId
		{
			get { return this.TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { this.SetValue("XmlId", value); }
		}

		/// <summary>
		/// Null is stored as an empty string.
		/// </summary>
		public string Tags
		{
			get { return this.TextEncoder.Encode(GetValueOrDefault<string>("Tags", string.Empty)); }
			set { this.SetValue("Tags", value ?? string.Empty); }
		}

		public BXBlogPostContentType ContentType
		{
			get { return GetValueOfEnumOrDefault("ContentType", BXBlogPostContentType.BBCode); }
			set { this.SetValue("ContentType", value); }
		}

		public BXBlogPostFlags Flags
		{
			get { return GetValueOfEnumOrDefault("Flags", BXBlogPostFlags.EnableComments, true); }
			set { this.SetValue("Flags", value); }
		}

		/// <summary>
		/// Toggles only the EnableComments bit and keeps every other bit of Flags.
		/// </summary>
		public bool EnableComments
		{
			get { return (this.Flags & BXBlogPostFlags.EnableComments) == BXBlogPostFlags.EnableComments; }

			set
			{
				if (value)
					this.Flags |= BXBlogPostFlags.EnableComments;
				else
					this.Flags &= ~BXBlogPostFlags.EnableComments;
			}
		}

		public static BXCustomFieldCollection CustomFields
		{
			get { return BXCustomEntityManager.GetFields(BXBlogModuleConfiguration.PostCustomFieldEntityId); }
		}

		public bool NotifyOfComments
		{
			get { return GetValueOrDefault<bool>("NotifyOfComments", false); }
			set { SetValue("NotifyOfComments", value); }
		}
		#endregion


		#region Other
		/// <summary>
		/// Increments the counter directly through a stored procedure, so the ViewCount of
		/// instances already loaded is not refreshed.
		/// </summary>
		public static void IncrementViewCount(int postId)
		{
			if (postId <= 0)
				throw new ArgumentException("Must be greater than zero!", "postId");

			using (var cmd = new BXSqlCommand("BlogPost_IncrementViewCount", System.Data.CommandType.StoredProcedure))
			{
				cmd.AddParameter("@PostId", System.Data.SqlDbType.Int, postId);
				cmd.ExecuteNonQuery();
			}
		}
		#endregion


		#region Scheme
		/// <summary>
		/// Maps property names to database columns. Note that Content is stored in the "Contents"
		/// column.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_BlogPost", "BlogPost");
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));

				AddField("BlogId", new BXTableField("BlogId", SqlDbType.Int, false));
				AddField("AuthorId", new BXTableField("AuthorId", SqlDbType.Int, false));
				AddField("AuthorName", new BXTableField("AuthorName", SqlDbType.NVarChar, 256, false));
				AddField("AuthorEmail", new BXTableField("AuthorEmail", SqlDbType.NVarChar, 320, true));
				AddField("AuthorIP", new BXTableField("AuthorIP", SqlDbType.NVarChar, 64, true));
				AddField("Title", new BXTableField("Title", SqlDbType.NVarChar, 512, true));
				AddField("Content", new BXTableField("Contents", SqlDbType.NVarChar, true));
				AddField("DateCreated", new BXTableField("DateCreated", SqlDbType.DateTime, false, DateTimeDefaultValueGenerator));
				AddField("IsPublished", new BXTableField("IsPublished", SqlDbType.Bit, false, false));
				AddField("DatePublished", new BXTableField("DatePublished", SqlDbType.DateTime, false, DateTimeDefaultValueGenerator));
				AddField("DateUpdated", new BXTableField("DateUpdated", SqlDbType.DateTime, false, DateTimeDefaultValueGenerator));
				AddField("CommentCount", new BXTableField("CommentCount", SqlDbType.Int, false, 0));
				AddField("ViewCount", new BXTableField("ViewCount", SqlDbType.Int, false, 0));
				AddField("NotifyOfComments", new BXTableField("NotifyOfComments", SqlDbType.Bit, false, false));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
				AddField("Tags", new BXTableField("Tags", SqlDbType.NVarChar, 1024, true));
				AddField("ContentType", new BXTableField("ContentType", SqlDbType.Int, false, 0));
				AddField("Flags", new BXTableField("Flags", SqlDbType.Int, false, 2));

				// Blog, Author and Syndication are joined entities keyed by BlogId, AuthorId and
				// Id.
				AddField("Blog", new BXSchemeField("Blog", typeof(BXBlog), new BXSchemeFieldBase.BXAssignField(SelectField("BlogId"), "ID", "PB", false)));
				AddField("Author", new BXSchemeField("Author", typeof(BXBlogUser), new BXSchemeFieldBase.BXAssignField(SelectField("AuthorId"), "ID", "PA", false)));
				// Syndication is joined with an explicit Left join, and Files below uses one too,
				// so posts without a syndication record or without files are still returned.
				AddField("Syndication", new BXSchemeField("Syndication", typeof(BXBlogPostSyndication), new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "PostId", "PS", false, BXSchemeJoinType.Left)));

				AddField("Files", new BXLinkedField<BXBlogPost2File, BXBlogPost2FileCollection, BXBlogPost2File.Scheme>(
					"Files",
					BXBlogPost2File.Fields.PostId, "ID",
					new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "PostId", "PF", false, BXSchemeJoinType.Left)));
			}

			#region Constructors
			public Scheme()
				: base()
			{ }
			#endregion


			#region Fields
			public BXSchemeFieldBase Id { get { return GetField("Id"); } }

			/// <summary>
			/// BlogId and AuthorId are internal in the scheme, while the joined Blog and Author
			/// schemes are public.
			/// </summary>
			internal BXSchemeFieldBase BlogId { get { return GetField("BlogId"); } }
			internal BXSchemeFieldBase AuthorId { get { return GetField("AuthorId"); } }
			public BXBlogUser.Scheme Author { get { return (BXBlogUser.Scheme)((BXSchemeField)(GetField("Author"))).Scheme; } }
			public BXSchemeFieldBase AuthorName { get { return GetField("AuthorName"); } }
			public BXSchemeFieldBase AuthorEmail { get { return GetField("AuthorEmail"); } }
			public BXSchemeFieldBase AuthorIP { get { return GetField("AuthorIP"); } }
			public BXSchemeFieldBase Title { get { return GetField("Title"); } }
			public BXSchemeFieldBase Content { get { return GetField("Content"); } }
			public BXSchemeFieldBase IsPublished { get { return GetField("IsPublished"); } }
			public BXSchemeFieldBase DateCreated { get { return GetField("DateCreated"); } }
			public BXSchemeFieldBase DateUpdated { get { return GetField("DateUpdated"); } }
			public BXSchemeFieldBase DatePublished { get { return GetField("DatePublished"); } }
			public BXSchemeFieldBase CommentCount { get { return GetField("CommentCount"); } }
			public BXSchemeFieldBase ViewCount { get { return GetField("ViewCount"); } }
			public BXBlogPostSyndication.Scheme Syndication { get { return (BXBlogPostSyndication.Scheme)((BXSchemeField)(GetField("Syndication"))).Scheme; } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
			public BXSchemeFieldBase Tags { get { return GetField("Tags"); } }
			public BXSchemeFieldBase ContentType { get { return GetField("ContentType"); } }
			public BXSchemeFieldBase Flags { get { return GetField("Flags"); } }

			public BXBlog.Scheme Blog { get { return (BXBlog.Scheme)((BXSchemeField)(GetField("Blog"))).Scheme; } }
			public BXBlogPost2File.Scheme Files { get { return (BXBlogPost2File.Scheme)((BXLinkedField)(GetField("Files"))).Scheme; } }

			public BXSchemeFieldBase NotifyOfComments { get { return GetField("NotifyOfComments"); } }

			/// <summary>
			/// Every post shares the same custom-field entity id, and the custom field is keyed to
			/// the post's Id.
			/// </summary>
			public BXSchemeCustomField GetCustomField(string fieldName)
			{
				return new BXSchemeCustomField(BXBlogModuleConfiguration.PostCustomFieldEntityId, fieldName, BXBlogPost.Fields.Id);
			}
			#endregion
		}
		#endregion


		/// <summary>
		/// Shared across a batch of IndexContent calls, which fill Blogs and the two processors
		/// lazily on first use. StemCache is only passed through to the index command.
		/// </summary>
		internal class IndexingCache
		{
			/// <summary>
			/// Keyed by blog id. A null value records a blog that was looked up and not found.
			/// </summary>
			public Dictionary<int, BXBlog> Blogs;
			public BXBlogPostChain BBCodeProcessor;
			public BXBlogPostHtmlProcessor HtmlProcessor;
			public object StemCache;

			public IndexingCache(object stemCache)
			{
				StemCache = stemCache;
			}
		}
	}
}
