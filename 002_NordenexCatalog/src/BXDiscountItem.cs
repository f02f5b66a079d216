/*
 * Product line data read by discount rules; FullPrice derives the line total, for example Price
 * 2.50 at Quantity 4 gives 10.00.
 */
using System;
using System.Collections.Generic;
using Expr = System.Linq.Expressions;

namespace Nordenex.Catalog
{
	public class BXCatalogDiscountContext : BXDiscountContext
	{
	}

	public class BXDiscountItem
	{
		private List<int> sectionIds;

		public int Id { get; set; }
		public int Quantity { get; set; }
		public Decimal Price { get; set; }
		public Decimal FullPrice { get { return Price * Quantity; } }
		public int CurrencyId { get; set; }
		public int CatalogId { get; set; }

		public IList<int> SectionIds
		{
			get
			{
				// Lazily created and has no setter; callers fill the returned list.
				return this.sectionIds ?? (this.sectionIds = new List<int>());
			}
		}
	}
}
