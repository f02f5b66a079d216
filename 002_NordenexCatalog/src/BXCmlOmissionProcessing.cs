namespace Nordenex.Catalog
{
	/// <summary>
	/// What the import does with sections and elements of the block that the file no longer
	/// lists: nothing, deactivate them, or delete them.
	/// </summary>
	public enum BXCmlOmissionProcessing
	{
		None = 0,
		Deactivate,
		Delete
	}
}
