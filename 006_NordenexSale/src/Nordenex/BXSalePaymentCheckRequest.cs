/*
 * Abstract contract for a payment check request: a settable check context and a Process step,
 * implemented by BXAssistPaymentCheckRequest, for example.
 */
namespace Nordenex
{
	#region BXSalePaymentCheckRequest
	public abstract class BXSalePaymentCheckRequest
	{
		public abstract Nordenex.Sale.BXSalePaymentCheckContext Context { get; set; }
		public abstract void Process();
	}
	#endregion
}
