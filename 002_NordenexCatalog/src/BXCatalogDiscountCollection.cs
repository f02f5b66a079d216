using Nordenex.DataLayer;

namespace Nordenex.Catalog
{
	/// <summary>
	/// Typed collection returned by catalog discount queries.
	/// </summary>
	public class BXCatalogDiscountCollection : BXEntityCollection<BXCatalogDiscount, BXCatalogDiscountCollection, BXCatalogDiscount.Scheme>
	{
	}
}
