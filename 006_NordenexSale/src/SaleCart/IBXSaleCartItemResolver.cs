/*
 * Contract for turning cart items into products, singly or in batches, with the requested
 * properties for a user. It also lists product properties, updates balances through a SQL
 * transaction helper and runs extra operations.
 */
using System.Collections.Generic;
using Nordenex.DataLayer;

namespace Nordenex.Sale.SaleCart
{
	public interface IBXSaleCartItemResolver
	{
		string Id { get; }
		BXSaleCartProduct GetByCartItem(BXSaleCartItem item, List<string> properties, int userId);
		IList<BXSaleCartProduct> GetListByCartItems(List<BXSaleCartItem> items, List<string> properties, int userId);
		IList<BXSaleCartPropertyInfo> GetAvailableProductProperties();
		bool UpdateBalance(BXSaleBalanceInfo[] products, BXSqlTransactionHelper helper, List<string> errors);
		BXSaleCartResolverResponse ExecuteAdditionalOperation(BXSaleCartResolverRequest request);
	}
}
