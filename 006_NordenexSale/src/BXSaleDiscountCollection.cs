using Nordenex.DataLayer;

namespace Nordenex.Sale
{
	/// <summary>
	/// Typed collection of sale discounts, built on the generic entity collection.
	/// </summary>
	public class BXSaleDiscountCollection : BXEntityCollection<BXSaleDiscount, BXSaleDiscountCollection, BXSaleDiscount.Scheme>
	{
	}
}
