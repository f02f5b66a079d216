/*
 * Empty abstract base for cart resolver requests; the protected constructor lets only derived
 * types be created.
 */
namespace Nordenex.Sale.SaleCart
{
	public abstract class BXSaleCartResolverRequest
	{
		protected BXSaleCartResolverRequest() { }
	}
}
