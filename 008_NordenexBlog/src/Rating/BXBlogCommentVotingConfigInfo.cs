/*
 * Pairs the blog comment voting config's XML tag name with a factory that returns a new config.
 */
namespace Nordenex.Blog.Rating
{
	using Nordenex.Services.Rating;

	public sealed class BXBlogCommentVotingConfigInfo : BXRatingComponentConfigInfo
	{
		public override string XmlTagName
		{
			get { return BXBlogCommentVotingConfig.GetXmlTagName(); }
		}

		public override BXRatingComponentConfig Create()
		{
			return new BXBlogCommentVotingConfig();
		}
	}
}
