using Nordenex.CommunicationUtility.Rating;

namespace Nordenex.Blog.Rating
{
  /// <summary>Allows to add new <see cref="BXBlogPostVotingComponent">BXBlogPostVotingComponent</see> configurations to the <c>BXRatingConfigurationArray</c>.</summary>
  /// <seealso cref="BXRatingConfigurationArray" />
  /// <seealso cref="BXBlogPostVotingComponent" />
  public class BXBlogPostVotingConfigEditor : BXRatingVotingConfigEditor<BXBlogPostVotingComponent, BXBlogPostVotingConfig>
  {
  }
}
