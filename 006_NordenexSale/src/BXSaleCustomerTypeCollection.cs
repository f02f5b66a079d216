/*
 * Typed collection of customer types, used as the list type by entity queries.
 */
using System.Web;

using Nordenex.DataLayer;

namespace Nordenex.Sale
{
	public class BXSaleCustomerTypeCollection : BXEntityCollection<BXSaleCustomerType, BXSaleCustomerTypeCollection, BXSaleCustomerType.Scheme>
	{
	}
}
