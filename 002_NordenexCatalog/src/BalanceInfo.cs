namespace Nordenex.Catalog
{
	/// <summary>
	/// A sold quantity of one catalog item, taken off its stock by BXCatalog.UpdateBalance.
	/// </summary>
	public class BalanceInfo
	{
		/// <summary>
		/// Id of the catalog item (its info-block element).
		/// </summary>
		public int ElementId { get; set; }

		public int Quantity { get; set; }
	}
}
