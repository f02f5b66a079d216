namespace Nordenex.Sale
{
	/// <summary>
	/// Additional fields of orders (the order fields of the customer types) as seen from the order
	/// scheme that owns them.
	/// </summary>
	public class BXSaleOrderValuesScheme
	{
		private BXSaleOrder.Scheme owner;

		public BXSaleOrderValuesScheme(BXSaleOrder.Scheme owner)
		{
			this.owner = owner;
		}
	}
}
