namespace Nordenex.Catalog
{
	/// <summary>
	/// Which prices a BXCatalogClientPriceSet keeps: those of the price types the user may view,
	/// or only those he may buy at.
	/// </summary>
	public enum BXCatalogClientPriceSetMode
	{
		View = 0,
		SellingOnly
	}
}
