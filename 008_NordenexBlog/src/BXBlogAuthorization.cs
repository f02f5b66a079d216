/*
 * Decides what the current user may do with a blog and, optionally, one of its posts and one
 * comment, and whether a new comment must be held for moderation. The user principal, user id,
 * blog settings and several derived flags are read lazily on first use and then cached in nullable
 * fields, so each instance answers for one user. The "Can" properties combine those cached flags
 * with direct operation checks on the principal. SetAuthUser replaces the user but not flags
 * already cached, so it should be called before any property is read.
 */
namespace Nordenex.Blog
{
	using System;
	using System.Text.RegularExpressions;
	using Nordenex.Security;

	public class BXBlogAuthorization
	{
		public BXBlogAuthorization(BXBlog blog)
			: this(blog, null, null)
		{ }
		public BXBlogAuthorization(BXBlog blog, BXBlogPost post)
			: this(blog, post, null)
		{ }
		/// <summary>
		/// Blog, post and comment may each be null; the properties that use them test for null
		/// before dereferencing.
		/// </summary>
		public BXBlogAuthorization(BXBlog blog, BXBlogPost post, BXBlogComment comment)
		{
			this.blog = blog;
			this.post = post;
			this.comment = comment;
		}

		#region Fields

		private	BXBlog blog;
		private BXBlogPost post;
		private BXBlogComment comment;

		private int? userId;
		private BXPrincipal user;

		private bool? canPublicView;
		private bool? canOwnManage;
		private bool? hasApprove;

		private BXBlogSettings blogSettings;
		bool? _canSyndicateContent = null;
		#endregion
		#region Properties
		public int UserId
		{
			// Reads BXIdentity.Current once; the nullable field is filled on first access and the
			// cast then always succeeds.
			get { return (int)(this.userId ?? (this.userId = BXIdentity.Current.Id)); }
		}
		private BXPrincipal User
		{
			get { return this.user ?? (this.user = BXPrincipal.Current); }
		}
		/// <summary>
		/// True only for an active blog whose viewers may publicly view it; the result is computed
		/// once per instance.
		/// </summary>
		private bool CanPublicView
		{
			get
			{
				return
					(bool)
						(this.canPublicView ??
						 (this.canPublicView = (
							                       	this.blog != null
							                       	&& this.blog.Active
							                       	&& this.User.IsCanOperate(BXBlog.Operations.BlogPublicView)
							                       )));
			}
		}
		/// <summary>
		/// Owner management needs an active blog owned by this user plus the Blogging operation;
		/// the OwnerId != 0 test keeps a blog with no owner from matching a UserId of 0.
		/// </summary>
		private bool CanOwnManage
		{
			get
			{
				return
					(bool)
						(this.canOwnManage ??
						 (this.canOwnManage = (
							                      	this.blog != null
							                      	&&
							                      	this.blog.Active
							                      	&& this.blog.OwnerId != 0
							                      	&& this.blog.OwnerId == this.UserId
							                      	&& this.User.IsCanOperate(BXBlog.Operations.Blogging)
							                      )));
			}
		}
		private bool HasApprove
		{
			get { return (bool)(this.hasApprove ?? (this.hasApprove = this.User.IsCanOperate(BXBlog.Operations.BlogApprove))); }
		}
		#endregion

		#region Properties, "Can"

		public bool CanReadThisBlog
		{
			get { return this.CanPublicView || this.CanOwnManage || this.HasApprove; }
		}
		public bool CanCreateBlog
		{
			get { return this.UserId > 0 && this.User.IsCanOperate(Nordenex.Blog.BXBlog.Operations.Blogging); }
		}
		public bool CanEditThisBlogSettings
		{
			get { return this.CanOwnManage || this.HasApprove; }
		}
		public bool CanReadThisBlogDrafts
		{
			get { return this.CanOwnManage || this.HasApprove; }
		}
		public bool CanReadThisPost
		{
			get
			{
				// Because && binds tighter than ||, public readers see the post only once it is
				// published and its publish date has passed, while the owner and approvers can
				// read it regardless.
				return this.CanPublicView && this.post != null && this.post.IsPublished && DateTime.Now >= this.post.DatePublished
					   || this.CanOwnManage
					   || this.User.IsCanOperate(BXBlog.Operations.BlogApprove);
			}
		}
		public bool CanEditThisPost
		{
			get { return this.CanOwnManage || this.User.IsCanOperate(BXBlog.Operations.PostEdit); }
		}
		public bool CanEditPost
		{
			get { return this.User.IsCanOperate(BXBlog.Operations.PostEdit); }
		}
		public bool CanCreatePost
		{
			get
			{
				return (
					this.CanOwnManage ||
					this.User.IsCanOperate(BXBlog.Operations.PostEdit)
					);
			}
		}
		public bool CanDeleteThisPost
		{
			get { return this.CanOwnManage || this.User.IsCanOperate(BXBlog.Operations.PostDelete); }
		}
		public bool CanCommentThisPost
		{
			get { return this.User.IsCanOperate(BXBlog.Operations.PostComment) || this.CanOwnManage; }
		}
		public bool CanDeleteComments
		{
			get
			{
				return (
					this.blog != null && this.blog.Active && this.blog.OwnerId != 0 &&
					this.blog.OwnerId == this.UserId && this.User.IsCanOperate(BXBlog.Operations.OwnBlogCommentDelete) ||
					this.User.IsCanOperate(BXBlog.Operations.CommentDelete)
					);
			}
		}
		public bool CanDeleteThisComment
		{
			get
			{
				// Three independent grants: the blog owner with OwnBlogCommentDelete, the
				// comment's own non-zero author with OwnCommentDelete, or anyone with the global
				// CommentDelete operation.
				return (
					this.blog != null && this.blog.Active && this.blog.OwnerId != 0
					&& this.blog.OwnerId == this.UserId && this.User.IsCanOperate(BXBlog.Operations.OwnBlogCommentDelete) ||
					this.comment != null
					&& this.UserId != 0
					&& this.comment.AuthorId == this.UserId && this.User.IsCanOperate(BXBlog.Operations.OwnCommentDelete) ||
					this.User.IsCanOperate(BXBlog.Operations.CommentDelete)
					);
			}
		}
		public bool CanApproveBlog
		{
			get { return this.HasApprove; }
		}
		public bool CanApproveComments
		{
			get { return this.HasApprove || this.CanOwnManage; }
		}
		public bool CanApproveThisComment
		{
			get
			{
				// Besides approvers and the blog owner, the author of the post the comment belongs
				// to may approve it.
				return (
					this.HasApprove ||
					this.CanOwnManage ||
					this.post != null && this.post.AuthorId != 0 && this.post.AuthorId == this.UserId
					);
			}
		}
		public bool ShouldBeModerated(BXBlogComment comment, BXBlogCommentChain processor)
		{
			if (comment == null)
				throw new System.ArgumentNullException("comment");

			if (this.post.AuthorId == comment.AuthorId)
				return false; // post author can post unmodereted comments

			if (processor == null)
				throw new ArgumentNullException("processor");

			// Settings are cached on first call, falling back to the defaults when the blog has
			// none.
			if (this.blogSettings == null)
				this.blogSettings = this.blog.Settings ?? BXBlogSettings.Default;
			if (!this.blogSettings.EnableCommentModeration)
				return false;

			if (this.HasApprove)
				return false;

			// Any moderation mode other than Filter holds every comment from a non-approver; only
			// Filter goes on to inspect content.
			if (!(this.blogSettings.CommentModerationMode == BXBlogCommentModerationMode.Filter))
				return true;

			string plainText;
			// The processor renders the comment content into text, and the link and stop-word
			// checks below run on that output.
			using (System.IO.StringWriter writer = new System.IO.StringWriter())
			{
				processor.Process(comment.Content, writer);
				plainText = writer.ToString();
			}

			// A comment that renders to nothing is never held.
			if (string.IsNullOrEmpty(plainText))
				return false;

			if (this.blogSettings.CommentModerationFilter.LinkThreshold > 0)
			{
				int countExtLinks = 0;
				// Counting stops as soon as the count exceeds the threshold; with threshold 2 and
				// links to three foreign hosts, the count reaches 3, the loop ends and 3 > 2 holds
				// the comment.
				for (Match m = linkRx.Match(plainText);
				     m.Success && countExtLinks <= blogSettings.CommentModerationFilter.LinkThreshold;
				     m = m.NextMatch())
				{
					Group hrefGr = m.Groups["href"];
					// Missing or relative hrefs are skipped, so only absolute links to a host
					// other than the current request's host (compared case-insensitively) count as
					// external.
					if (!hrefGr.Success || !Uri.IsWellFormedUriString(hrefGr.Value, UriKind.Absolute))
						continue;
					Uri uri = new Uri(hrefGr.Value, UriKind.Absolute);
					if (!string.Equals(uri.Host, System.Web.HttpContext.Current.Request.Url.Host,
					                   StringComparison.OrdinalIgnoreCase))
						countExtLinks++;
				}
				if (countExtLinks > this.blogSettings.CommentModerationFilter.LinkThreshold)
					return true;
			}

			// The IP list is consulted only inside this branch, so stop IPs take effect only when
			// StopList is non-empty; stop words are matched with a case-sensitive substring
			// search.
			if (this.blogSettings.CommentModerationFilter.StopList.Count > 0)
			{
				foreach (string stop in this.blogSettings.CommentModerationFilter.GetStopWords())
				{
					if (plainText.IndexOf(stop) >= 0)
						return true;
				}
				foreach (string stop in this.blogSettings.CommentModerationFilter.GetStopIPAddresses())
				{
					if (comment.AuthorIP == stop)
						return true;
				}
			}

			return false;
		}
		public bool CanViewIP
		{
			get { return this.UserId > 0 && this.User.IsCanOperate(BXBlog.Operations.UserIPView); }
		}
		public bool CanWriteFilteredHtml
		{
			get { return this.UserId > 0 && this.User.IsCanOperate(BXBlog.Operations.FilteredHtmlWrite); }
		}
		public bool CanSyndicateContent
		{
			get
			{
				return (bool)(
					this._canSyndicateContent ?? (this._canSyndicateContent =
						(this.UserId > 0 && this.User.IsCanOperate(BXBlog.Operations.ContentSyndication) &&
						 this.User.IsCanOperate(BXBlog.Operations.FilteredHtmlWrite))));
			}
		}

		#endregion
		/// <summary>
		/// Captures the quoted href value of each anchor tag into the "href" group, ignoring case.
		/// </summary>
		private static readonly Regex linkRx = new Regex(@"<a\s+[^>]*href\s*=\s*[\""\']{1}(?<href>[^\""\']+)[\""\']{1}[^>]*>", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		/// <summary>
		/// Used to avoid cross-bundle authorization
		/// </summary>
		public void SetAuthUser(BXPrincipal user)
		{
			this.user = user;
			// The identity must be a BXIdentity or the cast throws.
			this.userId = ((BXIdentity)user.Identity).Id;
		}
	}
}
