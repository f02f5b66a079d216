using System;

namespace Nordenex.Sale
{
	/// <summary>
	/// Delivery service as offered in a delivery context: the name shown to the user.
	/// </summary>
	public class BXSaleDeliveryServiceInfo
	{
		private string displayName;

		public BXSaleDeliveryServiceInfo(IBXSaleDeliveryService service, BXSaleDeliveryContext context)
		{
			if (service == null)
				throw new ArgumentNullException("service");

			this.displayName = service.DisplayName;
		}

		public string DisplayName
		{
			get { return this.displayName; }
		}
	}
}
