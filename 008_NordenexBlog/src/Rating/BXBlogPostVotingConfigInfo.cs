/*
 * Describes the blog post voting rating config, giving its XML tag name and creating a new
 * BXBlogPostVotingConfig through Create.
 */
using Nordenex.Services;
using Nordenex.Services.Rating;

namespace Nordenex.Blog.Rating
{
	public sealed class BXBlogPostVotingConfigInfo : BXRatingComponentConfigInfo
	{
		#region Properties
		public override string XmlTagName
		{
			get { return BXBlogPostVotingConfig.GetXmlTagName(); }
		}
		#endregion

		#region BXRatingComponentConfigInfo Members
		public override BXRatingComponentConfig Create() { return new BXBlogPostVotingConfig(); }
		#endregion
	}
}
