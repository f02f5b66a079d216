/*
 * Binds the generic voting config editor to the blog comment voting component and its config.
 */
namespace Nordenex.Blog.Rating
{
	using System.Web.UI;
	using Nordenex;
	using Nordenex.CommunicationUtility.Rating;
	using Nordenex.Services.Js;

	public class BXBlogCommentVotingConfigEditor : BXRatingVotingConfigEditor<BXBlogCommentVotingComponent, BXBlogCommentVotingConfig>
	{
	}
}
