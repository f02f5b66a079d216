/*
 * Typed collection of sale orders; all of its behaviour comes from the entity collection base.
 */
namespace Nordenex.Sale
{
	public class BXSaleOrderCollection :
		Nordenex.DataLayer.BXEntityCollection<Nordenex.Sale.BXSaleOrder, Nordenex.Sale.BXSaleOrderCollection, Nordenex.Sale.BXSaleOrder.Scheme>
	{
	}
}
