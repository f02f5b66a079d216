namespace Nordenex.IO
{
	/// <summary>
	/// Collection type that binds BXFile to its scheme for the entity base.
	/// </summary>
	public class BXFileCollection : DataLayer.BXEntityCollection<BXFile, BXFileCollection, BXFile.Scheme>
	{
	}
}
