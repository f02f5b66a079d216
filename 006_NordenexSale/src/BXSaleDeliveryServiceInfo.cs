using System;

namespace Nordenex.Sale
{
	/// <summary>
	/// Delivery service as offered in a delivery context: its registered name and the texts shown
	/// to the user.
	/// </summary>
	public class BXSaleDeliveryServiceInfo
	{
		private string name;
		private string displayName;
		private string descriptionHtml;

		public BXSaleDeliveryServiceInfo(IBXSaleDeliveryService service, BXSaleDeliveryContext context)
		{
			if (service == null)
				throw new ArgumentNullException("service");

			this.name = service.Name;
			this.displayName = service.DisplayName;
			this.descriptionHtml = service.DescriptionHtml;
		}

		public string Name
		{
			get { return this.name; }
		}

		public string DisplayName
		{
			get { return this.displayName; }
		}

		public string DescriptionHtml
		{
			get { return this.descriptionHtml; }
		}
	}
}
