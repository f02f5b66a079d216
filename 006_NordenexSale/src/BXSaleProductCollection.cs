using Nordenex.DataLayer;

namespace Nordenex.Sale
{
	/// <summary>
	/// A collection of order products.
	/// </summary>
	public class BXSaleProductCollection : BXEntityCollection<BXSaleProduct, BXSaleProductCollection, BXSaleProduct.Scheme>
	{
	}
}
