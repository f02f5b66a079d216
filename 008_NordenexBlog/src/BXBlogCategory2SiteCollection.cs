/*
 * Typed collection of category-to-site link entities, the type that SiteLinks returns.
 */
using System.Xml.Serialization;

namespace Nordenex.Blog
{
	public class BXBlogCategory2SiteCollection : Nordenex.DataLayer.BXEntityCollection<BXBlogCategory2Site, BXBlogCategory2SiteCollection, BXBlogCategory2Site.Scheme>
	{
	}
}
