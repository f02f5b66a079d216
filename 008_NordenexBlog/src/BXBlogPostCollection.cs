using System.Web;
using Nordenex;
using Nordenex.CommunicationUtility;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.Services.Js;
using Nordenex.UI;
using Nordenex.IO;
using Nordenex.Security;
namespace Nordenex.Blog
{
	/// <summary>
	/// Class BXBlogPostCollection.
	/// </summary>
	public class BXBlogPostCollection : BXEntityCollection<BXBlogPost, BXBlogPostCollection, BXBlogPost.Scheme>
	{
	}
}
