/*
 * Pairs the blog posting activity config's XML tag name with a factory that returns a new config.
 */
namespace Nordenex.Blog.Rating
{
	using Nordenex.Services.Rating;

	public class BXBlogPostingActivityConfigInfo : BXRatingComponentConfigInfo
	{
		public override string XmlTagName
		{
			get { return BXBlogPostingActivityConfig.GetXmlTagName(); }
		}

		public override BXRatingComponentConfig Create()
		{
			return new BXBlogPostingActivityConfig();
		}
	}
}
