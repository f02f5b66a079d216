/*
 * Describes the forum post voting config to the rating system by supplying its XML tag name and
 * creating new instances of it.
 */
using Nordenex.Services.Rating;

namespace Nordenex.Forum.Rating
{
    public sealed class BXForumPostVotingConfigInfo : BXRatingComponentConfigInfo
    {
        public override string XmlTagName
        {
            get { return BXForumPostVotingConfig.GetXmlTagName(); }
        }

        public override BXRatingComponentConfig Create()
        {
            return new BXForumPostVotingConfig();
        }
    }
}
