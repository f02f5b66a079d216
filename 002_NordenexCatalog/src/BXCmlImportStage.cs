namespace Nordenex.Catalog
{
	/// <summary>
	/// Stage of a CommerceML import, in the order BXCmlImport runs them: the catalog file
	/// (catalog, sections, properties, items), then the offers file (price types, offers).
	/// </summary>
	public enum BXCmlImportStage
	{
		Intermediate = 0,
		Catalog,
		Sections,
		Properties,
		CatalogItems,
		PriceTypes,
		SKUItems
	}
}
