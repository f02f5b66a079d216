/*
 * Contract for a payment response handler: InitializeData with config, then Execute.
 */
namespace Nordenex.Sale
{
	public interface IBXSalePaymentResponseController
	{
		void InitializeData(BXSalePaymentSystemConfig conf);
		void Execute();
	}
}
