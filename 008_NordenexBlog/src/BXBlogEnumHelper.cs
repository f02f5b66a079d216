/*
 * Turns values of three blog enums (post visibility, who may comment, and comment approval) into
 * display text, by passing a fixed message key of the form "Blog<EnumName>.<Member>" to
 * BXBlogModule.GetMessage. The three methods are independent switches with no shared state, and
 * any value without a case throws NotSupportedException instead of returning text.
 */
using System;

namespace Nordenex.Blog
{
    public static class BXBlogEnumHelper
    {
        /// <summary>
        /// Returns the display name for a visibility mode; for example, Friends looks up
        /// "BlogPostVisibilityMode.Friends".
        /// </summary>
        public static string GetPostVisibilityModeName(BXBlogPostVisibilityMode item)
        {
            switch (item)
            {
                case BXBlogPostVisibilityMode.Everyone:
                    return BXBlogModule.GetMessage("BlogPostVisibilityMode.Everyone");
                case BXBlogPostVisibilityMode.Registered:
                    return BXBlogModule.GetMessage("BlogPostVisibilityMode.Registered");
                case BXBlogPostVisibilityMode.Friends:
                    return BXBlogModule.GetMessage("BlogPostVisibilityMode.Friends");
                case BXBlogPostVisibilityMode.Author:
                    return BXBlogModule.GetMessage("BlogPostVisibilityMode.Author");
            }
            // Reached only when no case matched, such as an integer cast to the enum; the "G"
            // format puts the value's name or number into the message.
            throw new NotSupportedException(String.Format("'{0}' is not supported in current context!", item.ToString("G")));
        }

        /// <summary>
        /// Same pattern for comment permissions, so NoOne resolves to
        /// "BlogAddCommentPermission.NoOne".
        /// </summary>
        public static string GetAddCommentPermissionName(BXBlogAddCommentPermission item)
        {
            switch (item)
            {
                case BXBlogAddCommentPermission.Everyone:
                    return BXBlogModule.GetMessage("BlogAddCommentPermission.Everyone");
                case BXBlogAddCommentPermission.Registered:
                    return BXBlogModule.GetMessage("BlogAddCommentPermission.Registered");
                case BXBlogAddCommentPermission.Friends:
                    return BXBlogModule.GetMessage("BlogAddCommentPermission.Friends");
                case BXBlogAddCommentPermission.NoOne:
                    return BXBlogModule.GetMessage("BlogAddCommentPermission.NoOne");
            }
            throw new NotSupportedException(String.Format("'{0}' is not supported in current context!", item.ToString("G")));
        }

        /// <summary>
        /// Same pattern for approval modes; None has its own message key like the other three.
        /// </summary>
        public static string GetCommentApprovalName(BXBlogCommentApproval item)
        {
            switch (item)
            {
                case BXBlogCommentApproval.None:
                    return BXBlogModule.GetMessage("BlogCommentApproval.None");
                case BXBlogCommentApproval.Anonymous:
                    return BXBlogModule.GetMessage("BlogCommentApproval.Anonymous");
                case BXBlogCommentApproval.NotFriends:
                    return BXBlogModule.GetMessage("BlogCommentApproval.NotFriends");
                case BXBlogCommentApproval.Everything:
                    return BXBlogModule.GetMessage("BlogCommentApproval.Everything");
            }
            throw new NotSupportedException(String.Format("'{0}' is not supported in current context!", item.ToString("G")));
        }
    }
}
