/*
 * Computes a forum user's permissions for one forum by asking BXForum.IsUserCanOperate about named
 * operations, and exposes them as read-only flags. Most flags are set once, in the constructor.
 * Read access gates almost everything: when it is denied, only the admin-manage flag is computed,
 * and every other flag the constructor sets stays false. Per-item flags combine the general
 * permission with an own-item permission, which applies only when the given topic or post was
 * written by the current user. The two voting flags are looked up lazily on first read and then
 * cached. A static pair answers the public-read question for any principal without building an
 * instance.
 */
using System.Web;
using Nordenex.Modules;
using Nordenex.Security;

namespace Nordenex.Forum
{
	public class BXForumAuthorization
	{
		#region Fields

		private int hash = 0;

		/// <summary>
		/// Kept for the lazy voting lookups, which run after construction has finished.
		/// </summary>
		private int forumId;
		/// <summary>
		/// Holds the constructor argument exactly as passed, before the constructor maps values
		/// below 1 to -1, so UserId can return 0 or a negative value.
		/// </summary>
		private int currentUserId;
		private bool canRead;
		private bool canApprove;
		private bool canViewIp;
		private bool canPostEdit;
		private bool canPostDelete;
		private bool canEditThisPost;
		private bool canDeleteThisPost;
		private bool canTopicCreate;
		private bool canTopicEdit;
		private bool canTopicReply;
		private bool canTopicDelete;
		private bool canTopicStick;
		private bool canTopicOpenClose;
		private bool canTopicMove;
		private bool canDeleteThisTopic;
		private bool canEditThisTopic;
		private bool canMoveThisTopic;
		private bool canOpenCloseThisTopic;
		private bool canSubscribe;
		private bool canAdminManage;

		/// <summary>
		/// Null means not yet asked. The first read of the matching property stores the answer, and
		/// later reads on this instance reuse it without asking again.
		/// </summary>
		private bool? canVoteForThisTopic = (bool?)null;
		private bool? canVoteForThisPost = (bool?)null;

		#endregion

		#region Properties

		public bool CanRead
		{
			get
			{
				return this.canRead;
			}
		}

		public bool CanApprove
		{
			get
			{
				return this.canApprove;
			}
		}

		public bool CanViewIP
		{
			get
			{
				return this.canViewIp;
			}
		}

		public bool CanPostEdit
		{
			get
			{
				return this.canPostEdit;
			}
		}

		public bool CanPostDelete
		{
			get
			{
				return this.canPostDelete;
			}
		}

		public bool CanEditThisPost
		{
			get
			{
				return this.canEditThisPost;
			}
		}

		public bool CanDeleteThisPost
		{
			get
			{
				return this.canDeleteThisPost;
			}
		}

		public bool CanTopicCreate
		{
			get
			{
				return this.canTopicCreate;
			}
		}

		public bool CanTopicEdit
		{
			get
			{
				return this.canTopicEdit;
			}
		}

		public bool CanTopicReply
		{
			get
			{
				return this.canTopicReply;
			}
		}

		public bool CanTopicDelete
		{
			get
			{
				return this.canTopicDelete;
			}
		}

		public bool CanTopicStick
		{
			get
			{
				return this.canTopicStick;
			}
		}

		public bool CanTopicOpenClose
		{
			get
			{
				return this.canTopicOpenClose;
			}
		}

		public bool CanTopicMove
		{
			get
			{
				return this.canTopicMove;
			}
		}

		public bool CanDeleteThisTopic
		{
			get
			{
				return this.canDeleteThisTopic;
			}
		}

		public bool CanEditThisTopic
		{
			get
			{
				return this.canEditThisTopic;
			}
		}

		public bool CanMoveThisTopic
		{
			get
			{
				return this.canMoveThisTopic;
			}
		}

		public bool CanOpenCloseThisTopic
		{
			get
			{
				return this.canOpenCloseThisTopic;
			}
		}

		public bool CanSubscribe
		{
			get
			{
				return this.canSubscribe;
			}
		}

		public bool CanAdminManage
		{
			get
			{
				return this.canAdminManage;
			}
		}

		/// <summary>
		/// Uses the principal of the current HTTP request.
		/// </summary>
		public static bool CanReadAll()
		{
			return CanReadAll(null);
		}

		/// <summary>
		/// When principal is null, the current request's user is used instead. A user that is not a
		/// BXPrincipal gives false rather than an exception. The check is on the public-read
		/// operation alone, with no forum given.
		/// </summary>
		public static bool CanReadAll(BXPrincipal principal)
		{
			BXPrincipal check = principal;
			if (check == null)
			{
				check = HttpContext.Current.User as BXPrincipal;
				principal = check;
			}

			return check != null && principal.IsCanOperate("ForumPublicRead");
		}

		/// <summary>
		/// Evaluated on first read even for a user without read access, because the constructor's
		/// early return does not cover the lazy flags.
		/// </summary>
		public bool CanVoteForThisTopic
		{
			get
			{
				return (this.canVoteForThisTopic ?? (this.canVoteForThisTopic = BXForum.IsUserCanOperate(this.forumId, "ForumTopicVote"))).Value;
			}
		}

		public bool CanVoteForThisPost
		{
			get
			{
				return (this.canVoteForThisPost ?? (this.canVoteForThisPost = BXForum.IsUserCanOperate(this.forumId, "ForumPostVote"))).Value;
			}
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Runs every permission query at once. Topic and post may be null; the matching own-item
		/// flags then reduce to the general permission.
		/// </summary>
		public BXForumAuthorization(int forumId, int currentUserId, BXForumTopic topic, BXForumPost post)
		{
			this.currentUserId = currentUserId;
			// Changes only the local copy. An anonymous ID such as 0 becomes -1, so it cannot
			// match an AuthorId of 0 in the own-item checks below, and canSubscribe stays false.
			if (currentUserId < 1)
				currentUserId = -1;

			this.forumId = forumId;

			// Checked before the read gate, so the admin flag is set even where reading is denied.
			canAdminManage = BXForum.IsUserCanOperate(forumId, "ForumAdminManage");
			canRead = BXForum.IsUserCanOperate(forumId, "ForumPublicRead");
			// The early return leaves every later flag at its default, false.
			if (!canRead)
				return;

			canApprove = BXForum.IsUserCanOperate(forumId, "ForumTopicApprove");
			canViewIp = BXForum.IsUserCanOperate(forumId, "ForumUserIpView");
			canPostEdit = BXForum.IsUserCanOperate(forumId, "ForumPostEdit");
			canPostDelete = BXForum.IsUserCanOperate(forumId, "ForumPostDelete");
			// Requires a signed-in user in addition to the permission.
			canSubscribe = currentUserId > 0 && BXForum.IsUserCanOperate(forumId, "ForumSubscriptionManage");

			// && binds tighter than ||, so this reads: general edit right, or (post given, written
			// by this user, and own-post edit allowed). Example: with canPostEdit false and
			// post.AuthorId 7, user 7 holding ForumOwnPostEdit gets true, while user 8 gets false.
			canEditThisPost = canPostEdit || post != null && post.AuthorId == currentUserId && BXForum.IsUserCanOperate(forumId, "ForumOwnPostEdit");
			canDeleteThisPost = canPostDelete || post != null && post.AuthorId == currentUserId && BXForum.IsUserCanOperate(forumId, "ForumOwnPostDelete");

			canTopicCreate = BXForum.IsUserCanOperate(forumId, "ForumTopicCreate");
			canTopicReply = BXForum.IsUserCanOperate(forumId, "ForumTopicReply");
			canTopicEdit = BXForum.IsUserCanOperate(forumId, "ForumTopicEdit");
			canTopicStick = BXForum.IsUserCanOperate(forumId, "ForumTopicStick");
			canTopicDelete = BXForum.IsUserCanOperate(forumId, "ForumTopicDelete");
			canTopicOpenClose = BXForum.IsUserCanOperate(forumId, "ForumTopicOpenClose");
			canTopicMove = BXForum.IsUserCanOperate(forumId, "ForumTopicMove");

			// Same pattern as the post flags: the general topic right, or the own-topic right when
			// the given topic's author is the current user.
			canDeleteThisTopic = canTopicDelete || topic != null && topic.AuthorId == currentUserId && BXForum.IsUserCanOperate(forumId, "ForumOwnTopicDelete");
			canEditThisTopic = canTopicEdit || topic != null && topic.AuthorId == currentUserId && BXForum.IsUserCanOperate(forumId, "ForumOwnTopicEdit");
			canMoveThisTopic = canTopicMove || topic != null && topic.AuthorId == currentUserId && BXForum.IsUserCanOperate(forumId, "ForumOwnTopicMove");
			canOpenCloseThisTopic = canTopicOpenClose || topic != null && topic.AuthorId == currentUserId && BXForum.IsUserCanOperate(forumId, "ForumOwnTopicOpenClose");
		}

		/// <summary>
		/// These chained constructors pass null for the item they lack, so the own-item flags for
		/// that item equal the general rights.
		/// </summary>
		public BXForumAuthorization(int forumId, int currentUserId, BXForumTopic topic)
			: this(forumId, currentUserId, topic, null)
		{
		}

		public BXForumAuthorization(int forumId, int currentUserId, BXForumPost post)
			: this(forumId, currentUserId, null, post)
		{
		}

		public BXForumAuthorization(int forumId, int currentUserId)
			: this(forumId, currentUserId, null, null)
		{
		}

		#endregion

		/// <summary>
		/// Returns the raw constructor argument, not the -1 form used in the author comparisons.
		/// </summary>
		public int UserId
		{
			get
			{
				return this.currentUserId;
			}
		}
	}
}
