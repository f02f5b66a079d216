/*
 * Ways a discount applies: a percent or a fixed sum of the product price, or a fixed sum from the
 * whole cart.
 */
namespace Nordenex.Sale
{
	public enum BXSaleDiscountType : byte
	{
		PercentFromProductPrice = 0,
		FixedSumFromProductPrice = 1,
		FixedSumFromWholeCart = 2
	}
}
