using Nordenex.UI;
using Nordenex.Services.Rating;
using Nordenex.Services.Text;
using Nordenex.CommunicationUtility.Rating;

namespace Nordenex.Blog.Rating
{
	/// <summary>
	/// Voting settings editor for blogs; all behaviour comes from the generic base.
	/// </summary>
	public partial class BXBlogVotingConfigEditor : BXRatingVotingConfigEditor<BXBlogVotingComponent, BXBlogVotingConfig>
	{	
	}
}
