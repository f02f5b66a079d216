/*
 * Typed collection of BXBlogCategory entities for the blog data layer.
 */
using System.Xml.Serialization;

namespace Nordenex.Blog
{
	public class BXBlogCategoryCollection : Nordenex.DataLayer.BXEntityCollection<BXBlogCategory, BXBlogCategoryCollection, BXBlogCategory.Scheme>
	{
	}
}
