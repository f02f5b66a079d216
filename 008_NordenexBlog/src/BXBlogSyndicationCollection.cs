using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex.Blog
{
	/// <summary>
	/// Блог. Коллекция синдицируемых блогов.
	/// </summary>
	public class BXBlogSyndicationCollection : BXEntityCollection<BXBlogSyndication, BXBlogSyndicationCollection, BXBlogSyndication.Scheme>
	{
	}
}
