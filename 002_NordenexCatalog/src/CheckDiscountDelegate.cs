namespace Nordenex.Catalog
{
	/// <summary>
	/// A compiled discount rule (BXDiscountFilterParser): true when the rule holds in the context.
	/// </summary>
	public delegate bool CheckDiscountDelegate(BXDiscountContext context);
}
