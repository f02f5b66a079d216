/*
 * Describes the forum topic voting configuration to the rating framework: its XML tag name comes
 * from BXForumTopicVotingConfig, and Create returns a new instance.
 */
using Nordenex.Services.Rating;

namespace Nordenex.Forum.Rating {

    public sealed class BXForumTopicVotingConfigInfo : BXRatingComponentConfigInfo {

        public override string XmlTagName
        {
            get { return BXForumTopicVotingConfig.GetXmlTagName(); }
        }

        public override BXRatingComponentConfig Create()
        {
            return new BXForumTopicVotingConfig();
        }

    }

}
