namespace Nordenex.Catalog
{
	/// <summary>
	/// What a CommerceML file holds, as found by BXCmlImport.ProcessContentType. Saved in the
	/// import context by number, Unknown being 0.
	/// </summary>
	public enum BXCmlContentType
	{
		Unknown = 0,
		Catalog,
		Offers,
		Documents
	}
}
