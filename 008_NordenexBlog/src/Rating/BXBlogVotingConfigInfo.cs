/*
 * Pairs the blog voting config's XML tag name with a factory that returns a new config.
 */
namespace Nordenex.Blog.Rating
{
	using Nordenex.Services.Rating;

	public sealed class BXBlogVotingConfigInfo : BXRatingComponentConfigInfo
	{
		public override string XmlTagName
		{
			get { return BXBlogVotingConfig.GetXmlTagName(); }
		}

		public override BXRatingComponentConfig Create()
		{
			return new BXBlogVotingConfig();
		}
	}
}
