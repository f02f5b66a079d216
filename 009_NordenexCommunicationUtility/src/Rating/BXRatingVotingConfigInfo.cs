using Nordenex.Services.Rating;

namespace Nordenex.CommunicationUtility.Rating
{
	/// <summary>
	/// Registers the rating voting config under its XML tag and creates empty instances for reading.
	/// </summary>
	public sealed class BXRatingVotingConfigInfo : BXRatingComponentConfigInfo
	{
		public override string XmlTagName
		{
			get { return BXRatingVotingConfig.GetXmlTagName(); }
		}

		public override BXRatingComponentConfig Create()
		{
			return new BXRatingVotingConfig();
		}
	}
}
