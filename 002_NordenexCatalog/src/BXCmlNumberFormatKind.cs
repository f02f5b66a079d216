namespace Nordenex.Catalog
{
	/// <summary>
	/// Which numbers of a CommerceML file a BXCmlNumberFormatInfo describes.
	/// </summary>
	public enum BXCmlNumberFormatKind
	{
		Sum = 0,
		Quantity
	}
}
