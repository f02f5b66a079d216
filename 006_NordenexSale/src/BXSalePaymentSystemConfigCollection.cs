using Nordenex.DataLayer;

namespace Nordenex.Sale
{
	/// <summary>
	/// Typed collection of payment system configs, built on the generic entity collection.
	/// </summary>
	public class BXSalePaymentSystemConfigCollection : BXEntityCollection<BXSalePaymentSystemConfig, BXSalePaymentSystemConfigCollection, BXSalePaymentSystemConfig.Scheme>
	{
	}
}
