using Nordenex.Catalog;
using System.Collections.Generic;
using Nordenex.Currency;

namespace Nordenex.Sale.SaleCart
{
	/// <summary>
	/// Defines response of Catalog sale cart resolver.
	/// </summary>
	public class BXCatalogSaleCartResolverResponse : BXSaleCartResolverResponse
	{
		List<BXSaleProduct> availableProducts;
		/// <summary>
		/// Gets list of available products.
		/// </summary>
		public IList<BXSaleProduct> AvailableProducts
		{
			// The list is created on first read, so callers never get null and can add to it
			// directly.
			get { return availableProducts ?? (availableProducts = new List<BXSaleProduct>()); }
		}
	}
}
