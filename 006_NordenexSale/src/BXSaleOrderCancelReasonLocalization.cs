/*
 * Returns a cancel reason's display text from the module message key made of
 * "BXSaleOrderCancelReason." and the enum member's name.
 */
namespace Nordenex.Sale
{
	public static class BXSaleOrderCancelReasonLocalization
	{
		public static string GetLocalizedName(BXSaleOrderCancelReason reason)
		{
			return BXSaleModule.GetMessage("BXSaleOrderCancelReason." + reason.ToString());
		}
	}
}
