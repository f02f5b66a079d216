/*
 * Reasons a customer can give for cancelling an order. The values run from 0 to 12, with
 * AnotherReasons as the catch-all.
 */
namespace Nordenex.Sale
{
	public enum BXSaleOrderCancelReason
	{
		DecisionChanged = 0,
		NotSatisfiedWithCost = 1,
		NotSatisfiedWithOrderTime = 2,
		NotSatisfiedWithDeliveryCost = 3,
		NotSatisfiedWithDeliveryTime = 4,
		NotUsedDiscount = 5,
		UnableToAddProduct = 6,
		UnableToDeleteProduct = 7,
		UnableToChangeDeliveryAddress = 8,
		UnableToChangeDeliveryVariant = 9,
		UnableToChangePaymentMethod = 10,
		OrderedByMistake = 11,
		AnotherReasons = 12
	}
}
