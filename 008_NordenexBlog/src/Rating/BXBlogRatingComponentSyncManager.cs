/*
 * Keeps the blog rating components in step with blog data by reacting to platform events. Five
 * static engaging-info objects, one per blog rating configuration, are state shared by every
 * handler. HandleRatingChange resets all five when a rating is created, updated or deleted. The
 * post, comment and blog-user handlers read IsEngaged, build BXRatingSynchronizerSettings with
 * custom component actions that carry user or blog ids, and start a synchronizer. The vote handler
 * looks up the author or owner of the voted item and engages ratings for that user.
 */
using System;
using System.Text;
using Nordenex;
using Nordenex.Blog;
using Nordenex.Modules;
using Nordenex.UI;
using Nordenex.Security;
using Nordenex.IO;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.CommunicationUtility;
using Nordenex.CommunicationUtility.Rating;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services.Rating;


namespace Nordenex.Blog.Rating
{
	[BXMessageReceiver]
	public static class BXBlogRatingComponentSyncManager
	{
		/// <summary>
		/// One field per rating configuration kind. Only HandleRatingChange resets them; the other
		/// handlers read IsEngaged to decide whether to do any work.
		/// </summary>
		private static readonly BXRatingComponentEngagingInfo bloggingActivityEngagingInfo = new BXRatingComponentEngagingInfo(new BXBloggingActivityConfigInfo());
		private static readonly BXRatingComponentEngagingInfo blogPostingActivityEngagingInfo = new BXRatingComponentEngagingInfo(new BXBlogPostingActivityConfigInfo());
		private static readonly BXRatingComponentEngagingInfo blogEngagingInfo = new BXRatingComponentEngagingInfo(new BXBlogVotingConfigInfo());
		private static readonly BXRatingComponentEngagingInfo postEngagingInfo = new BXRatingComponentEngagingInfo(new BXBlogPostVotingConfigInfo());
		private static readonly BXRatingComponentEngagingInfo commentEngagingInfo = new BXRatingComponentEngagingInfo(new BXBlogCommentVotingConfigInfo());


		[BXEventListener("Nordenex.Main.Rating.OnAfterCreate")]
		[BXEventListener("Nordenex.Main.Rating.OnAfterUpdate")]
		[BXEventListener("Nordenex.Main.Rating.OnAfterDelete")]
		public static void HandleRatingChange(BXCommand command)
		{
			BXRating rating = null;
			// The command must carry a non-null BXRating under the "Entity" parameter, or nothing
			// happens.
			if (command == null || !command.Parameters.TryGetValue("Entity", out rating) || rating == null)
				return;

			// A rating created inactive is ignored. An inactive rating that is updated or deleted
			// still falls through to the resets.
			if (!(rating.Active) && string.Equals(command.Action, "Nordenex.Main.Rating.OnAfterCreate", StringComparison.Ordinal))
				return;

			// All five are reset together, whichever configuration the changed rating belongs to.
			bloggingActivityEngagingInfo.Reset();
			blogPostingActivityEngagingInfo.Reset();
			blogEngagingInfo.Reset();
			postEngagingInfo.Reset();
			commentEngagingInfo.Reset();
		}


		[BXEventListener("Nordenex.Blog.BlogPost.OnAfterCreate")]
		[BXEventListener("Nordenex.Blog.BlogPost.OnAfterUpdate")]
		[BXEventListener("Nordenex.Blog.BlogPost.OnAfterDelete")]
		public static void HandleBlogPostChange(BXCommand command)
		{
			// Checked before the entity is read, so when neither post-related component is engaged
			// no parameters are inspected.
			if (!bloggingActivityEngagingInfo.IsEngaged && !blogPostingActivityEngagingInfo.IsEngaged)
				return;

			BXBlogPost blogPost = null;
			// Both ids must be positive because the author id and the blog id become action
			// parameters below.
			if (command == null || !command.Parameters.TryGetValue("Entity", out blogPost) || blogPost == null || blogPost.BlogId <= 0 || blogPost.AuthorId <= 0)
				return;

			// Here the mode is passed to the constructor, where the comment and user handlers set
			// the Mode property.
			BXRatingSynchronizerSettings settings = new BXRatingSynchronizerSettings(BXRatingSynchronizerMode.CalculateAllRatings | BXRatingSynchronizerMode.ComponentCustomAction);
			BXRatingComponentAction action = null;

			if (bloggingActivityEngagingInfo.IsEngaged)
			{
				// Creating a post sends "SyncPostByUser". Updating or deleting one sends
				// "SyncByUser". Both are keyed by the post's author.
				action = new BXRatingComponentAction(typeof(BXBloggingActivityComponent).FullName, string.Equals(command.Action, "Nordenex.Blog.BlogPost.OnAfterCreate", StringComparison.Ordinal) ? "SyncPostByUser" : "SyncByUser");
				action.Parameters["UserId"] = Convert.ToString(blogPost.AuthorId);
				settings.CustomActions.Add(action);
			}

			if (blogPostingActivityEngagingInfo.IsEngaged)
			{
				// The posting-activity component is synced per blog, not per user.
				action = new BXRatingComponentAction(typeof(BXBlogPostingActivityComponent).FullName, "SyncByBlog");
				action.Parameters["BlogId"] = Convert.ToString(blogPost.BlogId);
				settings.CustomActions.Add(action);
			}

			// The list is only non-empty when at least one of the two engaged checks above added
			// an action.
			if (settings.CustomActions.Count == 0)
				return;

			StringBuilder actionNames = new StringBuilder();
			// Commas go between entries only, so with two actions the name reads
			// "RatingSync:{Act:[BlogSync.<first>,BlogSync.<second>]}", where each entry is the
			// action's string form.
			for (int i = 0; i < settings.CustomActions.Count; i++)
			{
				if (i != 0)
					actionNames.Append(',');

				actionNames.Append("BlogSync.").Append(settings.CustomActions[i]);
			}

			settings.Name = "RatingSync:{Act:[" + actionNames + "]}";

			BXRatingSynchronizer.Start(settings);
		}


		[BXEventListener("Nordenex.Blog.BlogComment.OnAfterCreate")]
		[BXEventListener("Nordenex.Blog.BlogComment.OnAfterUpdate")]
		[BXEventListener("Nordenex.Blog.BlogComment.OnAfterDelete")]
		public static void HandleBlogCommentChange(BXCommand command)
		{
			// Comments affect only the blogging activity component, so the other engaging infos
			// are not consulted.
			if (!bloggingActivityEngagingInfo.IsEngaged)
				return;

			BXBlogComment blogComment = null;
			// Authors with a non-positive id are skipped, because the id is sent as the UserId
			// parameter.
			if (command == null || !command.Parameters.TryGetValue("Entity", out blogComment) || blogComment == null || blogComment.AuthorId <= 0)
				return;

			BXRatingSynchronizerSettings settings = new BXRatingSynchronizerSettings();
			BXRatingComponentAction action = null;

			settings.Name = "RatingSync:{Act:BlogSync.SynchronizeCommentByUser}";
			// Same combined mode as the post handler: recalculate all ratings and run the custom
			// action.
			settings.Mode = BXRatingSynchronizerMode.CalculateAllRatings | BXRatingSynchronizerMode.ComponentCustomAction;

			action = new BXRatingComponentAction(typeof(BXBloggingActivityComponent).FullName, "SyncCommentByUser");
			action.Parameters["UserId"] = Convert.ToString(blogComment.AuthorId);
			settings.CustomActions.Add(action);

			BXRatingSynchronizer.Start(settings);
		}


		[BXEventListener("Nordenex.Blog.BlogUser.OnAfterCreate")]
		[BXEventListener("Nordenex.Blog.BlogUser.OnAfterDelete")]
		public static void HandleBlogUserChange(BXCommand command)
		{
			if (!bloggingActivityEngagingInfo.IsEngaged)
				return;

			BXBlogUser blogUser = null;
			if (command == null || !command.Parameters.TryGetValue("Entity", out blogUser) || blogUser == null)
				return;

			// Creation engages and deletion disengages. Any other action matched by the listeners
			// does nothing.
			if (string.Equals(command.Action, "Nordenex.Blog.BlogUser.OnAfterCreate", StringComparison.Ordinal))
			{
				BXRatingSynchronizerSettings engageSettings = new BXRatingSynchronizerSettings();
				BXRatingComponentAction engageAction = null;

				engageSettings.Name = "RatingSync:{Act:BlogSync.EngageForUser}";
				// Only ComponentCustomAction is set, without CalculateAllRatings, unlike the post
				// and comment handlers.
				engageSettings.Mode = BXRatingSynchronizerMode.ComponentCustomAction;

				engageAction = new BXRatingComponentAction(typeof(BXBloggingActivityComponent).FullName, "EngageForUser");
				// The UserId parameter is taken from the blog user's Id property.
				engageAction.Parameters["UserId"] = Convert.ToString(blogUser.Id);
				engageSettings.CustomActions.Add(engageAction);

				BXRatingSynchronizer.Start(engageSettings);
			}
			else if (string.Equals(command.Action, "Nordenex.Blog.BlogUser.OnAfterDelete", StringComparison.Ordinal))
			{
				BXRatingSynchronizerSettings disengageSettings = new BXRatingSynchronizerSettings();
				BXRatingComponentAction disengageAction = null;

				disengageSettings.Name = "RatingSync:{Act:BlogSync.DisengageForUser}";
				disengageSettings.Mode = BXRatingSynchronizerMode.ComponentCustomAction;

				disengageAction = new BXRatingComponentAction(typeof(BXBloggingActivityComponent).FullName, "DisengageForUser");
				disengageAction.Parameters["UserId"] = Convert.ToString(blogUser.Id);
				disengageSettings.CustomActions.Add(disengageAction);

				BXRatingSynchronizer.Start(disengageSettings);
			}
		}


		[BXEventListener("Nordenex.CommunicationUtility.RatingVoting.OnAfterCreate")]
		public static void HandleRatingVotingChange(BXCommand command)
		{
			BXRatingVoting voting = null;
			// The action name is checked again here, so this runs only for vote creation even if
			// the method is invoked for another event.
			if (command == null || !string.Equals(command.Action, "Nordenex.CommunicationUtility.RatingVoting.OnAfterCreate", StringComparison.Ordinal) || !command.Parameters.TryGetValue("Entity", out voting) || voting == null)
				return;

			int itemId;
			// Votes whose rated item identity is not an integer are ignored.
			if (!int.TryParse(voting.RatedItem.Identity, out itemId))
				return;

			// Type names are compared case-sensitively, and at most one branch runs for a given
			// vote.
			if (blogEngagingInfo.IsEngaged && string.Equals(voting.RatedItem.TypeName, "BLOG", StringComparison.Ordinal))
			{
				// Selects only OwnerId with a page of one row. If no blog has that id, nothing is
				// engaged.
				BXBlogCollection blogs = BXBlog.GetList(new BXFilter(new BXFilterItem(BXBlog.Fields.Id, BXSqlFilterOperators.Equal, itemId)), null, new BXSelect(BXBlog.Fields.OwnerId), new BXQueryParams(new BXPagingOptions(0, 1)));
				if (blogs.Count > 0)
					BXRating.EngageRatings(new BXBlogVotingConfigInfo(), new BXRatedItem("User", Convert.ToString(blogs[0].OwnerId)));
			}
			else if (postEngagingInfo.IsEngaged && string.Equals(voting.RatedItem.TypeName, "BLOGPOST", StringComparison.Ordinal))
			{
				// A vote on a post engages ratings for the post's author rather than the blog
				// owner.
				BXBlogPostCollection blogPosts = BXBlogPost.GetList(new BXFilter(new BXFilterItem(BXBlogPost.Fields.Id, BXSqlFilterOperators.Equal, itemId)), null, new BXSelect(BXBlogPost.Fields.AuthorId), new BXQueryParams(new BXPagingOptions(0, 1)));
				if (blogPosts.Count > 0)
					BXRating.EngageRatings(new BXBlogPostVotingConfigInfo(), new BXRatedItem("User", Convert.ToString(blogPosts[0].AuthorId)));
			}
			else if (commentEngagingInfo.IsEngaged && string.Equals(voting.RatedItem.TypeName, "BLOGCOMMENT", StringComparison.Ordinal))
			{
				// Likewise, a comment vote is credited to the comment's author, looked up by the
				// parsed id.
				BXBlogCommentCollection blogComments = BXBlogComment.GetList(new BXFilter(new BXFilterItem(BXBlogComment.Fields.Id, BXSqlFilterOperators.Equal, itemId)), null, new BXSelect(BXBlogComment.Fields.AuthorId), new BXQueryParams(new BXPagingOptions(0, 1)));
				if (blogComments.Count > 0)
					BXRating.EngageRatings(new BXBlogCommentVotingConfigInfo(), new BXRatedItem("User", Convert.ToString(blogComments[0].AuthorId)));
			}
		}
	}
}
