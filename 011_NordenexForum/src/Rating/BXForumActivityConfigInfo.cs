/*
 * Describes the forum activity config to the rating system by reporting its XML tag and creating
 * default-valued instances.
 */
using Nordenex.Services.Rating;

namespace Nordenex.Forum.Rating
{
    public class BXForumActivityConfigInfo : BXRatingComponentConfigInfo
    {
        public override string XmlTagName
        {
            get { return BXForumActivityConfig.GetXmlTagName(); }
        }

        public override BXRatingComponentConfig Create()
        {
            return new BXForumActivityConfig();
        }
    }
}
