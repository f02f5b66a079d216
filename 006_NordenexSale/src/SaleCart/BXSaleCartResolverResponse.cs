/*
 * Empty abstract base for cart resolver responses; the protected constructor lets only derived
 * types be created.
 */
using Nordenex;
using Nordenex.Catalog;
using Nordenex.Sale.SaleCart;

namespace Nordenex.Sale.SaleCart
{
	public abstract class BXSaleCartResolverResponse
	{
		protected BXSaleCartResolverResponse() { }
	}
}
