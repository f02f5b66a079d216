using System;
using System.Collections.Generic;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.Services.Text;

namespace Nordenex.Blog
{
  /// <summary>
  /// Represents syndication details for a blog post loaded from a remote resource (such as an RSS feed).
  /// </summary>
  public class BXBlogPostSyndication : BXEntity<BXBlogPostSyndication, BXBlogPostSyndicationCollection, BXBlogPostSyndication.Scheme>
  {
    /// <summary>Overrides <see cref="BXFoundEntity.ModuleId" />. Gets the <see cref="BXBlogModuleConfiguration.Id" /> value.</summary>
    public override string ModuleId { get { return BXBlogModuleConfiguration.Id; } }
    /// <summary>Overrides <see cref="BXFoundEntity.EntityId" />. Gets a constant value: "BlogPostSyndication".</summary>
    public override string EntityId { get { return "BlogPostSyndication"; } }
    /// <summary>
    /// New records always start with a zero Hash, whatever the caller set; the value is written
    /// before the base insert so it is part of the stored row.
    /// </summary>
    public override void Create(BXSqlConnection con, BXSqlTransaction tran)
    {
      SetValue("Hash", 0);

      base.Create(con, tran);

      // Runs after the row exists, on the same transaction, so the stored procedure sees this
      // record; a rollback undoes both together.
      Synchronize(PostId, con, tran);
    }
    public override void Update(BXSqlConnection con, BXSqlTransaction tran)
    {
      base.Update(con, tran);

      // Updates re-run the same synchronization as inserts, so any change to the stored details is
      // passed on for this post.
      Synchronize(PostId, con, tran);
    }

    /// <summary>Initializes a new instance of the <c>BXBlogPostSyndication</c> class.</summary>
    public BXBlogPostSyndication()
    {
    }
    /// <summary>Initializes a new instance of the <c>BXBlogPostSyndication</c> class with ID of the associated <see cref="BXBlogPost">blog posting</see>.</summary>
    public BXBlogPostSyndication(Int32 postId)
    {
      // Goes through the property setter, so any cached joined Post is dropped as well.
      this.PostId = postId;
    }
    /// <summary>Initializes a new instance of the <c>BXBlogPostSyndication</c> class with the <c>IBXTextEncoder</c> object that gets assigned to the <see cref="BXEntity.TextEncoder" /> property.</summary>
    public BXBlogPostSyndication(IBXTextEncoder textEncoder)
    {
      this.TextEncoder = textEncoder;
    }

    /// <summary>Gets or sets the ID of the associated <see cref="BXBlogPost">blog posting</see>.</summary>
    public Int32 PostId
    {
      get { return GetValueOrDefault("PostId", default(Int32)); }
      // Drops the cached joined Post so a later read of Post loads the post for the new ID, not
      // the old one.
      set { SetValue("PostId", value); values.Remove("Post"); }
    }
    /// <summary>Gets the associated <see cref="BXBlogPost">blog posting</see> object.</summary>
    public BXBlogPost Post
    {
      // Joined on PostId, matching the "Post" scheme field declared in Scheme below.
      get { return GetJoinedEntity<BXBlogPost, BXBlogPostCollection, BXBlogPost.Scheme>("Post", "Post", "PostId"); }
    }
    /// <summary>Gets or sets the ID of the <see cref="BXBlog">blog</see> the post is syndicated from.</summary>
    public Int32 BlogId
    {
      get { return GetValueOrDefault("BlogId", default(Int32)); }
      // Drops the cached joined Blog for the same reason as PostId.
      set { SetValue("BlogId", value); values.Remove("Blog"); }
    }
    /// <summary>Gets the <see cref="BXBlog">blog</see> that the post is syndicated from.</summary>
    public BXBlog Blog
    {
      get { return GetJoinedEntity<BXBlog, BXBlogCollection, BXBlog.Scheme>("Blog", "Blog", "BlogId"); }
    }
    /// <summary>Gets or sets the unique identifier of the post as defined in the remote resource.</summary>
    public String Guid
    {
      // Encoded on every read with the instance's TextEncoder; the setter stores the raw value, so
      // what is read back may differ from what was set.
      get { return TextEncoder.Encode(GetValueOrDefault("Guid", String.Empty)); }
      set { SetValue("Guid", value); }
    }
    /// <summary>Gets or sets a value indicating whether the post was identified by a unique identifier in the form of a permanent link.</summary>
    /// <remarks>If this property is <c>true</c>, it means that the <c>Guid</c> property contains a <see cref="String">URL</see>.
    /// In case the value of the <c>Guid</c> property was not provided by a  remote resource and is not a URL, this property returns <c>false</c>.</remarks>
    public Boolean IsPermaLinkGuid
    {
      get { return GetValueOrDefault("IsPermaLinkGuid", default(Boolean)); }
      set { SetValue("IsPermaLinkGuid", value); }
    }
    /// <summary>Gets or sets the URI pointing to the post in the remote resource.</summary>
    public String PostUrl
    {
      get { return TextEncoder.Encode(GetValueOrDefault("PostUrl", String.Empty)); }
      set { SetValue("PostUrl", value); }
    }
    /// <summary>Gets or sets the URI of the HTML document that lists comments for the post in the remote resource.</summary>
    /// <remarks>This is an equivalent of the <c>comments</c> field in RSS 2.0.</remarks>
    public String CommentsUrl
    {
      get { return TextEncoder.Encode(GetValueOrDefault("CommentsUrl", String.Empty)); }
      set { SetValue("CommentsUrl", value); }
    }

    /// <summary>
    /// Shared by Create and Update; the post must already exist with a positive ID.
    /// </summary>
    internal static void Synchronize(Int32 postId, BXSqlConnection con, BXSqlTransaction tran)
    {
      // Zero or negative IDs are rejected before any database call, so an unsaved post fails fast
      // here.
      if (postId <= 0)
        throw new ArgumentOutOfRangeException("postId");

      // The connection argument is not attached; only the transaction is.
      using (var command = new BXSqlCommand("BlogPostSyndication_Synchronize", CommandType.StoredProcedure).InTransaction(tran))
      {
        command.AddParameter("@PostId", SqlDbType.Int, postId);
        command.ExecuteNonQuery();
      }
    }

    /// <summary>Retrieves a <c>BXBlogPostSyndication</c> object matching the specified blog ID and post GUID.</summary>
    /// <param name="blogId">ID of the blog the post was syndicated from.</param>
    /// <param name="guid">GUID of the post in the source.</param>
    /// <param name="textEncoder">The encoder to apply to relevant string fields while retrieving the data.</param>
    /// <returns>The value of the <c>BXBlogPostSyndication</c> type if data matching the specified blog ID and GUID is found; otherwise, <c>null</c>.</returns>
    public static BXBlogPostSyndication Find(int blogId, string guid, IBXTextEncoder textEncoder)
    {
      // A non-positive blog ID or a null or empty GUID never matches, so the database is not
      // queried and null is returned.
      if (blogId <= 0 || String.IsNullOrEmpty(guid))
        return null;

      BXBlogPostSyndication result = null;

      // Runs outside any transaction, so rows written by an uncommitted transaction may not be
      // visible here.
      using (var command = new BXSqlCommand("BlogPostSyndication_FindByGuidAndBlogId", CommandType.StoredProcedure))
      {
        command.AddParameter("@BlogId", SqlDbType.Int, blogId);
        command.AddParameter("@Guid", SqlDbType.NVarChar, guid);

        using (var reader = command.ExecuteReader())
        {
          // Only the first returned row is used; any further matches are ignored.
          if (reader.Read())
          {
            result = new BXBlogPostSyndication(textEncoder);
            result.InitializeFromReader(reader);
          }
        }
      }

      return result;
    }
    /// <summary>Deletes the syndication details from the database for the post with the specified blog and post IDs.</summary>
    /// <param name="blogId">ID of the blog the post was syndicated from.</param>
    /// <param name="postId">ID of the blog post.</param>
    /// <param name="con">Database connection.</param>
    /// <param name="tran">Database transaction.</param>
    public static void Delete(int blogId, int postId, BXSqlConnection con, BXSqlTransaction tran)
    {
      // A non-positive blog ID makes this a silent no-op; postId is passed on without any check.
      if (blogId <= 0)
        return;

      using (var command = new BXSqlCommand("BlogPostSyndication_Delete", CommandType.StoredProcedure).InTransaction(tran))
      {
        command.AddParameter("@BlogId", SqlDbType.Int, blogId);
        command.AddParameter("@PostId", SqlDbType.Int, postId);
        command.ExecuteNonQuery();
      }
    }

    /// <summary>Represents the database scheme for the <c>BXBlogPostSyndication</c> type.</summary>
    public class Scheme : BXScheme<Scheme>
    {
      static Scheme()
      {
        SetTable("b_BlogPostSyndication", "BlogPostSyn");
        // PostId is the key column of this table, so there is at most one syndication record per
        // post.
        AddField("PostId", new BXTableField("PostId", SqlDbType.Int, 0, false, true, false));
        AddField("BlogId", new BXTableField("BlogId", SqlDbType.Int, 0, false, false, false));
        AddField("Hash", new BXTableField("Hash", SqlDbType.Int, false));
        AddField("Guid", new BXTableField("Guid", SqlDbType.NVarChar, false));
        AddField("IsPermaLinkGuid", new BXTableField("IsPermaLinkGuid", SqlDbType.Bit, false, false));
        // Both URL columns are limited to 2083 characters.
        AddField("PostUrl", new BXTableField("PostUrl", SqlDbType.NVarChar, 2083, false));
        AddField("CommentsUrl", new BXTableField("CommentsUrl", SqlDbType.NVarChar, 2083, false));
        // "SP" and "SB" are the aliases of the joined post and blog tables; the property getters
        // above join on these same field names.
        AddField("Post", new BXSchemeField("Post", typeof(BXBlogPost), new BXSchemeFieldBase.BXAssignField(SelectField("PostId"), "ID", "SP", false)));
        AddField("Blog", new BXSchemeField("Blog", typeof(BXBlog), new BXSchemeFieldBase.BXAssignField(SelectField("BlogId"), "ID", "SB", false)));
      }

      internal BXSchemeFieldBase PostId { get { return GetField("PostId"); } }
      public BXBlogPost.Scheme Post { get { return (BXBlogPost.Scheme)((BXSchemeField)GetField("Post")).Scheme; } }
      internal BXSchemeFieldBase BlogId { get { return GetField("BlogId"); } }
      public BXBlog.Scheme Blog { get { return (BXBlog.Scheme)((BXSchemeField)GetField("Blog")).Scheme; } }
      public new BXSchemeFieldBase Guid { get { return GetField("Guid"); } }
      public BXSchemeFieldBase IsPermaLinkGuid { get { return GetField("IsPermaLinkGuid"); } }
      public BXSchemeFieldBase PostUrl { get { return GetField("PostUrl"); } }
      public BXSchemeFieldBase CommentsUrl { get { return GetField("CommentsUrl"); } }
    }
  }

  /// <summary>Represents a collection of the <see cref="BXBlogPostSyndication" /> objects.</summary>
  public class BXBlogPostSyndicationCollection : BXEntityCollection<BXBlogPostSyndication, BXBlogPostSyndicationCollection, BXBlogPostSyndication.Scheme>
  {
    /// <summary>Initializes a new instance of the <c>BXBlogPostSyndicationCollection</c> class.</summary>
    public BXBlogPostSyndicationCollection()
    {
    }
  }
}
