namespace Nordenex.Catalog
{
	/// <summary>
	/// Which list of condition variants BXDiscountConfiguration serializes: catalog discounts,
	/// sale discounts, or the conditions a sale discount is applied by.
	/// </summary>
	public enum BXDiscountConditionVariantType
	{
		Catalog = 0,
		Sale,
		SaleApply
	}
}
