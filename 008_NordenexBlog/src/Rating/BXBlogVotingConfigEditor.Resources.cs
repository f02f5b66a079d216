using System.Web.UI;
using Nordenex;
using Nordenex.CommunicationUtility.Rating;
using Nordenex.Services.Js;
namespace Nordenex.Blog.Rating
{
	/// <summary>
	/// Config editor for blog voting; its resources are looked up under "blog"/"Blog".
	/// </summary>
	[BXResourcesClass("blog", "Blog")]
	public partial class BXBlogVotingConfigEditor : BXRatingVotingConfigEditor<BXBlogVotingComponent, BXBlogVotingConfig>
	{
	}
}
