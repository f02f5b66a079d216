namespace Nordenex.Catalog
{
	/// <summary>
	/// Represents collection of <see cref="BXCatalogExtra"/> entries.
	/// The collection class stored in "b_CatalogExtra" database table.
	/// </summary>
	public class BXCatalogExtraCollection : DataLayer.BXEntityCollection<BXCatalogExtra, BXCatalogExtraCollection, BXCatalogExtra.Scheme>
	{
	}
}
