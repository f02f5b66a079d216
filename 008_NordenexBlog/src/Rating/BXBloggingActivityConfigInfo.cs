/*
 * Pairs the blogging activity config's XML tag name with a factory that returns a new config.
 */
using Nordenex.Services.Rating;

namespace Nordenex.Blog.Rating
{
	public class BXBloggingActivityConfigInfo : BXRatingComponentConfigInfo
	{
		public override string XmlTagName
		{
			get { return BXBloggingActivityConfig.GetXmlTagName(); }
		}

		public override BXRatingComponentConfig Create()
		{
			return new BXBloggingActivityConfig();
		}
	}
}
