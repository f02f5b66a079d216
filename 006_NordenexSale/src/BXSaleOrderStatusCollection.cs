namespace Nordenex.Sale
{
	/// <summary>
	/// Typed collection of order statuses; all behaviour comes from the generic entity collection base.
	/// </summary>
	public class BXSaleOrderStatusCollection :
		Nordenex.DataLayer.BXEntityCollection<Nordenex.Sale.BXSaleOrderStatus, Nordenex.Sale.BXSaleOrderStatusCollection, Nordenex.Sale.BXSaleOrderStatus.Scheme>
	{
	}
}
