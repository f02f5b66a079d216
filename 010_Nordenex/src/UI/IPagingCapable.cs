namespace Nordenex.UI
{
	/// <summary>
	/// Marks a data provider of InterfacedDataView that returns only the page it is asked for.
	/// </summary>
	public interface IPagingCapable
	{
	}
}
