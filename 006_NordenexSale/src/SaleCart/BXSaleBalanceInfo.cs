/*
 * Extends BalanceInfo for the sale cart, adding a private element code.
 */
using Nordenex.Catalog;

namespace Nordenex.Sale.SaleCart
{
	public class BXSaleBalanceInfo : BalanceInfo
	{
		private string ElementCode { get; set; }
	}
}
