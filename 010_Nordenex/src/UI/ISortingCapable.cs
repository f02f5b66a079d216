namespace Nordenex.UI
{
	/// <summary>
	/// Marks a data provider of InterfacedDataView that sorts by the sort expression it is given.
	/// </summary>
	public interface ISortingCapable
	{
	}
}
