/*
 * Typed entity collection that holds blog comment records.
 */
using Nordenex.DataLayer;

namespace Nordenex.Blog
{
	public class BXBlogCommentCollection: BXEntityCollection<BXBlogComment, BXBlogCommentCollection, BXBlogComment.Scheme>
	{
	}
}
