/*
 * Contract for a payment controller initialized with an order and payment-system config.
 */
using Nordenex.Components;

namespace Nordenex.Sale
{
	public interface IBXSalePaymentController
	{
		string DisplayName { get; }
		void InitializeData(BXSaleOrder order, BXSalePaymentSystemConfig conf);
	}
}
