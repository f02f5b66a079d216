/*
 * Result codes for a payment check, from None through web, payment-system and response-parsing
 * failures.
 */
namespace Nordenex.Sale
{
	public enum BXSalePaymentCheckError : int
	{
		None = 0,
		General = 1,
		OrderNotFound = 2,
		AlreadyPaid = 3,
		NotSupported = 4,
		ConfigNotFound = 5,
		ControllerInfoNotFound = 6,
		RequestCreation = 7,
		ResponseCreation = 8,
		Web = 9,
		PaymentSystem = 10,
		ResponseTextEmpty = 11,
		ResponseTextParsing = 12
	}
}
