/*
 * Abstract input for discount rules: section IDs, the current product, all products.
 */
using System.Collections.Generic;
using Expr = System.Linq.Expressions;

namespace Nordenex.Catalog
{
	public abstract class BXDiscountContext
	{
		public List<int> SectionIds { get; set; }
		public BXDiscountItem Product { get; set; }
		public BXDiscountItem[] Products { get; set; }
	}
}
