using Nordenex.DataLayer;

namespace Nordenex.Catalog
{
	/// <summary>
	/// Typed collection returned by catalog queries.
	/// </summary>
	public class BXCatalogCollection : BXEntityCollection<BXCatalog, BXCatalogCollection, BXCatalog.Scheme>
	{
	}
}
